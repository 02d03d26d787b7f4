/*
 * Marks a class as an activity action and carries its display and run flags.
 */
using System;
namespace Talrenia.Workflow.Actions;

public class ActivityActionAttribute : Attribute
{
    public bool AutoDiscover { get; set; } = true;

    public string DisplayName { get; set; }

    public string SettingsCshtmlPath { get; set; }

    public bool RunSynchronously { get; set; }
}
