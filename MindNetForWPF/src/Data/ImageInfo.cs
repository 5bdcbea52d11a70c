 
/*
 * Holds a single image file path in a public field.
 */
namespace MindNetForWPF.Data
{
    public class ImageInfo
    {
        public string ImagePath;
       
    }
}
