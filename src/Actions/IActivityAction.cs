namespace Talrenia.Workflow.Actions;

/// <summary>
/// An action that a template activity carries; it is built from its options JSON and run.
/// </summary>
public interface IActivityAction
{
    string OptionsJson { get; set; }

    Task Run(CancellationToken cancellationToken);
}
