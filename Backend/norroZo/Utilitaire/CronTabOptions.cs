using System;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Options of a scheduled task, kept as a number in crontab.options.
    /// </summary>
    [Flags]
    public enum CronTabOptions
    {
        /// <summary>
        /// A task of the service itself.
        /// </summary>
        SystemTask = 0x1,
        /// <summary>
        /// The report is sent only when the run failed.
        /// </summary>
        SendOnlyWhenError = 0x2,
        /// <summary>
        /// The progression is shown on screen.
        /// </summary>
        OSDInform = 0x4,
        /// <summary>
        /// The progression is shown to the profile the task was started from.
        /// </summary>
        BackupCenterInform = 0x8,
        /// <summary>
        /// The run is skipped when more than an hour away from its schedule.
        /// </summary>
        DoNotIfInLate = 0x10,
        DebugMode = 0x20,
        /// <summary>
        /// The task is deleted once it has no next run.
        /// </summary>
        DeleteAfterExecution = 0x40
    }
}
