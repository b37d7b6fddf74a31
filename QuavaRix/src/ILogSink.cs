namespace QuavaRix
{
    /// <summary>
    /// Minimal logging seam.
    /// </summary>
    public interface ILogSink
    {
        void Out(string message);

        /// <summary>
        /// Callers pick the severity; the interface imposes no formatting.
        /// </summary>
        void Warning(string message);

        void Error(string message);
    }
}
