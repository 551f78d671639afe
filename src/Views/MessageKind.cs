namespace EasyVideoCompressor.Views
{
    /// <summary>
    /// Four message categories: information, warning, error and question.
    /// </summary>
    public enum MessageKind { Info, Warning, Error, Question }
}
