/*
 * Holds one node image waiting for upload: either a local file with its size data or a source URL
 * to clone in the cloud, plus its owning account, result URL and failure count.
 */
namespace MindNetForWPF.Data

{
	public class ImageUploadModel

	{

		public string Identifier { get; set; }



		/// <summary>

		/// 图片本地路径

		/// </summary>

		public string ImagePath { get; set; }



		/// <summary>

		/// 源图片地址

		/// </summary>

		public string SrcImageUrl { get; set; }



		public string ImageSize { get; set; }



		/// <summary>
		/// Size of the local file in kilobytes, from integer division of its byte length by 1024.
		/// </summary>
		public int ImgStorageSize { get; set; }



		public int ImgRotateAngle { get; set; }



		public string UserAccount { get; set; }





		public string ImagrUrl { get; set; } //图片上传后返回的图片地址



		/// <summary>
		/// Raised by one after each failed attempt and compared with the retry limit.
		/// </summary>
		public int FailedTimes { get; set; }



		public ImageUploadModel()

		{

		}



		public ImageUploadModel(string identifier, string srcImageUrl, int rotateAngle, string userAccount)

		{

			Identifier = identifier;

			SrcImageUrl = srcImageUrl;

			ImgRotateAngle = rotateAngle;

			UserAccount = userAccount;

		}



		public ImageUploadModel(string identifier, string imagePath, string imageSize, int imgStorageSize, int imgRotateAngle, string userAccount)

		{

			Identifier = identifier;

			ImagePath = imagePath;

			ImageSize = imageSize;

			ImgStorageSize = imgStorageSize;

			ImgRotateAngle = imgRotateAngle;

			UserAccount = userAccount;

		}





	}

}
