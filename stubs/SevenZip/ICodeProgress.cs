// Stand-in for the LZMA SDK's SevenZip.ICodeProgress (the progress argument of Code).
namespace SevenZip
{
    public interface ICodeProgress
    {
        void SetProgress(long inSize, long outSize);
    }
}
