using System;

namespace FenveRen
{
    /// <summary>
    /// An operation that runs in the background and reports its progress as Current out of Total.
    /// Complete is raised once when it ends.
    /// </summary>
    public interface IProgressOperation
    {
        int Total { get; }
        int Current { get; }

        event EventHandler ProgressChanged;
        event EventHandler ProgressTotalChanged;
        event EventHandler Complete;

        void Start();
        void CancelAsync();
    }
}
