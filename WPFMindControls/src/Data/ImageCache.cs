/*
 * Pairs an image's local file path with its remote address as two settable strings, set through
 * the two-argument constructor or afterwards.
 */
using Infrastucture.EventNames;

namespace WPFMindControls.Data
{
    public class ImageCache
    {
        //图片在本地的路径
        public string LocalImageName { get; set; }

        //图片在本地对应的远程网络路径
        public string RemoteImageName { get; set; }

        public ImageCache() { }

        public ImageCache(string imagePath, string imageUri)
        {
            LocalImageName = imagePath;
            RemoteImageName = imageUri;
        }
    }
}
