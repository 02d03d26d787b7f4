namespace Talrenia.Workflow
{
    /// <summary>
    /// The record a workflow is attached to: its table name and primary key.
    /// </summary>
    public class AtPK<TKey> where TKey : struct, IEquatable<TKey>
    {
        public string TableName { get; }
        public TKey IDRecord { get; }

        public AtPK(string tableName, TKey idRecord)
        {
            TableName = tableName;
            IDRecord = idRecord;
        }
    }
}
