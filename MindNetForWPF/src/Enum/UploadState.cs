/*
 * Upload states: None, then Uploading, ending in Success or Failed.
 */
using System;

namespace MindNetForWPF.Enum
{
    public enum UploadState
    {
        None,
        Uploading,
        Success,
        Failed
    }
}
