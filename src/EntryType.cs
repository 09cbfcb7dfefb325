/*
 * Declares the kinds of schedule entry that TaskHelper's builders switch on.
 */
namespace SleepWake
{
    internal enum EntryType { Once, Daily, EveryNDays, Weekly }
}
