/*
 * Enumerates delete modes: recursive, files only, top folders only, or everything.
 */
namespace HelperLibrary
{
#pragma warning disable
    public enum DeleteCommand { RECURSIVE, DELETE_ALL_FILES_ONLY, DELETE_TOP_FOLDERS_ONLY, DELETE_ALL }
#pragma warning restore
}
