/*
 * A progress report for the file workflows: the current Step and how far it has got, as current
 * out of total.
 */
namespace PriveRen.Launcher.Files
{
    public struct FilesProgress
    {
        public Step step;
        public long current;
        public long total;

        public enum Step
        {
            CheckingForUpdate,
            EnumeratingFiles,
            CheckingFiles,
            Downloading,
            Decompressing,
            Deleting,
            Finished,
            Error
        }
    }
}
