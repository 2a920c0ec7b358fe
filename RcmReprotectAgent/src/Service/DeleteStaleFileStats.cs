/*
 * Carries the file count and duration of a stale-file deletion pass.
 */
namespace RcmReprotectAgent.Service
{
    public class DeleteStaleFileStats
    {
        public int FileCount { get; set; }
        public double TimeToDeleteStaleFilesInMilliseconds { get; set; }
    }
}
