namespace VALRELIO.Services.AccessGate.Api
{
    /// <summary>
    /// 指示当前运行进程的状态
    /// </summary>
    public enum RunProcessedStatus : int
    {
        /// <summary>
        /// Processed real stopped
        /// </summary>
        Stopped = 0,

        /// <summary>
        /// Processed in path of start up
        /// </summary>
        StartPending = 1,

        /// <summary>
        /// Processed has been real started up
        /// </summary>
        Running = 2,

        /// <summary>
        /// Processed in path of stop
        /// </summary>
        StopPending = 3
    }

    /// <summary>
    /// Well know service owned in AccessGate
    /// </summary>
    public enum WellKnownService : int
    {
        /// <summary>
        /// Each member carries an explicit value, so reordering the list leaves the numbers
        /// unchanged; changing a value changes what the same integer means.
        /// </summary>
        ClientUpdateServer = 0,

        Portal = 1,

        IMStateServer = 2,

        IMSyncMsg = 3,

        IMMediaServer = 4,

        IMRcServer = 5,

        IMP2PServer = 6,

        Identification = 7,

        FileService = 8,

        Report = 9,

        /// <summary>
        /// Values run contiguously from 0 to 10; a new member appended after this one would take
        /// 11.
        /// </summary>
        MessagingCenter = 10
    }
}
