// Stand-in for the named System.Threading.Semaphore of the Host's Main (named semaphores exist
// only on Windows), compiled only when not building on Windows. It lives in the global namespace so
// it takes precedence for Program; the name maps to an exclusive lock file in the temp folder, so a
// second Host finds it held.
internal sealed class Semaphore : IDisposable
{
    private readonly string path;
    private FileStream? lockFile;

    public Semaphore(int initialCount, int maximumCount, string name)
    {
        path = Path.Combine(Path.GetTempPath(), string.Concat(name.Split(Path.GetInvalidFileNameChars().Append('\\').ToArray())) + ".lock");
    }

    public bool WaitOne(TimeSpan timeout)
    {
        try
        {
            lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void Release()
    {
        lockFile?.Dispose();
        lockFile = null;
    }

    public void Dispose() => Release();
}
