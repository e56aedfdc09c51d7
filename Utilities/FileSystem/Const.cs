namespace Utilities.FileSystem
{
    public static class Const
    {
        public const long OneGibibyte = 1024L * 1024 * 1024;
    }
}
