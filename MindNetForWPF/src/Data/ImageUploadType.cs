/*
 * How an image upload is made, plus callbacks for fetched cloud image URIs and for an upload's
 * succeeded and failed images.
 */
using System.Collections.Generic;
using Business.BusinessModel;
using Business.ICloud;

namespace MindNetForWPF.Data
{
    public enum ImageUploadType
    {
        UploadFromLocal,
        CloneInCloud,
    }

    internal delegate void ImageURIFetchCallback(bool success, Dictionary<string, List<CloudImageURI>> imageURIInfo);

    public delegate void ImageUploadCallback(List<ImageUploadModel> succeedImages, List<ImageUploadModel> faildImages);
}
