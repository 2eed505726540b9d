/*
 * Folder states: already present, missing, newly created, or another error.
 */
namespace CyveVik
{
    enum LANNEVELEnumFolderState
    {
        FOLDER_EXIST,
        FOLDER_NOTEXIST,
        FOLDER_CREATED,
        OTHER_ERROR
    }
}
