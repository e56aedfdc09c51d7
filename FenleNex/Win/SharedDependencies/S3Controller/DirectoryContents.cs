/*
 * Value type that holds item names, invalid item names and an error message.
 */
namespace FenleNex.Win.SharedDependencies.S3Controller
{
    internal struct DirectoryContents
    {
        string[] items;
        string[] invalidItems;
        string errorMessage;
    }
}
