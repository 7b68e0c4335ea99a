namespace MS.WindowsAPICodePack.Internal
{
    /// <summary>
    /// HRESULT values
    /// </summary>
    public enum HResult
    {
        /// <summary>
        /// Succeeded
        /// </summary>
        Ok = 0,

        /// <summary>
        /// False
        /// </summary>
        False = 1,

        /// <summary>
        /// Invalid arguments
        /// </summary>
        InvalidArguments = unchecked((int)0x80070057),

        /// <summary>
        /// Out of memory
        /// </summary>
        OutOfMemory = unchecked((int)0x8007000E),

        /// <summary>
        /// No interface
        /// </summary>
        NoInterface = unchecked((int)0x80004002),

        /// <summary>
        /// Unspecified failure
        /// </summary>
        Fail = unchecked((int)0x80004005),

        /// <summary>
        /// ElementNotFound
        /// </summary>
        ElementNotFound = unchecked((int)0x80070490),

        /// <summary>
        /// TypeElementNotFound
        /// </summary>
        TypeElementNotFound = unchecked((int)0x8002802B),

        /// <summary>
        /// No Object
        /// </summary>
        NoObject = unchecked((int)0x800401E5),

        /// <summary>
        /// Win32 Error Code: ERROR_CANCELLED
        /// </summary>
        Win32ErrorCanceled = 1223,

        /// <summary>
        /// Operation canceled
        /// </summary>
        Canceled = unchecked((int)0x800704C7),

        /// <summary>
        /// Another app is accessing, e.g. OST file.
        /// </summary>
        ResourceInUse = unchecked((int)0x800700AA),

        /// <summary>
        /// Access denied
        /// </summary>
        AccessDenied = unchecked((int)0x80030005)
    }
}
