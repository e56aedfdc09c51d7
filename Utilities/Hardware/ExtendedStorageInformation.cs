namespace Utilities.Hardware
{
    /// <summary>
    /// What the hardware says about a storage: access, the interface it is connected through, the
    /// protocol, the model and the file system.
    /// </summary>
    public class ExtendedStorageInformation
    {
        public AccessType Access { get; }
        public string Interface { get; }
        public string Protocol { get; }
        public string Model { get; }
        public string FileSystem { get; }

        public ExtendedStorageInformation(AccessType access, string @interface, string protocol, string model, string fileSystem)
        {
            Access = access;
            Interface = @interface;
            Protocol = protocol;
            Model = model;
            FileSystem = fileSystem;
        }
    }
}
