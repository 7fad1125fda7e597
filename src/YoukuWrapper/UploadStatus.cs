namespace YoukuWrapper
{
    /// <summary>
    /// A job's status, kept in the registry by the member's name.
    /// </summary>
    enum UploadStatus
    {
        UPLOAD_STATUS_RUNNING,
        UPLOAD_STATUS_PAUSED,
        UPLOAD_STATUS_CANCELED,
        UPLOAD_STATUS_COMPLETED,
        UPLOAD_STATUS_ERROR
    }
}
