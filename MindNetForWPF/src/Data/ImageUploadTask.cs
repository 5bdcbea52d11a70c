/*
 * Runs one batch of node image uploads on a thread-pool task and reports, through a callback,
 * which models succeeded and which failed. The batch's type picks the path. Local files are sent
 * with their data and matched back by file name. Cloud images are sent by source URL and matched
 * by node identifier. Both paths treat a state of "200" as success and store any new token on the
 * user. On any other state, or on an exception, they report every model in the batch as failed.
 */
using Business;

using Business.JsonData;

using MindNetCommon;

using Infrastucture;

using Infrastucture.EventNames;

using Newtonsoft.Json;

using System;

using System.Collections.Generic;

using System.IO;

using System.Threading.Tasks;



namespace MindNetForWPF.Data

{

	public class ImageUploadTask

	{

		/// <summary>
		/// Filled by the caller before StartUpload; both upload paths read it directly.
		/// </summary>
		public readonly List<ImageUploadModel> UploadImages = new List<ImageUploadModel>();

		public ImageUploadType ImageUploadType;



		/// <summary>
		/// Receives the success and failure lists; with no callback set, the results are dropped.
		/// </summary>
		public ImageUploadCallback ImageUploadCallback { get; set; }





		/// <summary>
		/// Returns at once; the work runs on a thread-pool thread, so the callback also runs there,
		/// not on the UI thread.
		/// </summary>
		public void StartUpload()

		{

			Task.Run(() =>

			{

				// Any value other than UploadFromLocal takes the cloud clone path.
				if (ImageUploadType == ImageUploadType.UploadFromLocal)

				{

					UploadImagesFromLocal();

				}

				else

				{

					CloneImagesInCloud();

				}



			});

		}





		/// <summary>

		/// 从本地上传节点图片

		/// </summary>

		private void UploadImagesFromLocal()

		{

			var successImageModels = new List<ImageUploadModel>();

			var failedImageModels = new List<ImageUploadModel>();



			try

			{

				var imageDatas = new List<ImageRecord>();



				foreach (var imageModel in UploadImages)

				{

					ImageRecord imageData = new ImageRecord(imageModel.Identifier, imageModel.ImagePath, imageModel.ImageSize, imageModel.ImgRotateAngle, imageModel.ImgStorageSize);

					imageDatas.Add(imageData);

				}



				var josnImageResult = ServerSessionUtil.UploadImageData(User.Instance, imageDatas);



				var imageResult = JsonConvert.DeserializeObject<ImageUploadResult>(josnImageResult);

				var josnResult = imageResult.state;



				if (!string.IsNullOrEmpty(josnResult) && josnResult.Equals("200"))

				{

					if (!string.IsNullOrEmpty(imageResult.token))

					{

						User.Instance.token = imageResult.token;

					}



					// If the state is "200" but the map is missing, the callback gets two empty
					// lists and no model is marked either way.
					if (imageResult?.imageNameMap != null)

					{

						foreach (var imageModel in UploadImages)

						{

							// Keys in the server's map are file names with extension, so
							// C:\img\a1.png is looked up as "a1.png"; two models whose paths share
							// a file name get the same URL.
							var fileName = Path.GetFileName(imageModel.ImagePath); //带扩展名的文件名



							string imageUrl;

							bool imgUpload = imageResult.imageNameMap.TryGetValue(fileName, out imageUrl);



							if (imgUpload)

							{

								imageModel.ImagrUrl = imageUrl;

								successImageModels.Add(imageModel);

							}

							else

							{

								failedImageModels.Add(imageModel);

							}

						}

					}



					ImageUploadCallback?.Invoke(successImageModels, failedImageModels); //调用回调函数：在回调函数中主要是修改上传状态，然后保存至数据库

				}

				else

				{

					// A state other than "200", including null or empty, fails the whole batch.
					failedImageModels.AddRange(UploadImages);

					ImageUploadCallback?.Invoke(successImageModels, failedImageModels); //调用回调函数：在回调函数中主要是修改上传状态，然后保存至数据库

				}



			}

			catch (Exception ex)

			{

				// An exception in the request or the parsing also fails the whole batch before the
				// error is published.
				failedImageModels.AddRange(UploadImages);

				ImageUploadCallback?.Invoke(successImageModels, failedImageModels); //调用回调函数：在回调函数中主要是修改上传状态，然后保存至数据库



				TrackedMessage trackedMessage = new TrackedMessage("上传节点图片(从本地上传)时出错！", MessageType.Error, ex);

				EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

			}



		}





		/// <summary>

		/// 从云端拷贝节点图片

		/// </summary>

		private void CloneImagesInCloud()

		{

			var successImageModels = new List<ImageUploadModel>();

			var failedImageModels = new List<ImageUploadModel>();



			try

			{

				var imageDatas = new List<ImageRecord>();



				foreach (var imageModel in UploadImages)

				{

					ImageRecord imageData = new ImageRecord(imageModel.Identifier, imageModel.SrcImageUrl, imageModel.ImgRotateAngle);

					imageDatas.Add(imageData);

				}



				var josnImageResult = ServerSessionUtil.UploadImageDataWithoutBinary(User.Instance, imageDatas);



				var cloneResult = JsonConvert.DeserializeObject<ImageCloneResult>(josnImageResult);

				var josnResult = cloneResult.state;



				if (!string.IsNullOrEmpty(josnResult) && josnResult.Equals("200"))

				{

					if (!string.IsNullOrEmpty(cloneResult.token))

					{

						User.Instance.token = cloneResult.token;

					}



					if (cloneResult?.imageMap != null)

					{

						foreach (var imageModel in UploadImages)

						{

							string nodeId = imageModel.Identifier;



							ImageRecord imgUpload;

							// The clone result is keyed by node identifier rather than file name,
							// and the new URL comes from the returned record's srcImageUrl.
							bool imgUploaded = cloneResult.imageMap.TryGetValue(nodeId, out imgUpload);



							if (imgUploaded)

							{

								imageModel.ImagrUrl = imgUpload.srcImageUrl;

								successImageModels.Add(imageModel);

							}

							else

							{

								failedImageModels.Add(imageModel);

							}

						}

					}



					ImageUploadCallback?.Invoke(successImageModels, failedImageModels); //调用回调函数：在回调函数中主要是修改上传状态，然后保存至数据库

				}

				else

				{

					failedImageModels.AddRange(UploadImages);

					ImageUploadCallback?.Invoke(successImageModels, failedImageModels); //调用回调函数：在回调函数中主要是修改上传状态，然后保存至数据库

				}



			}

			catch (Exception ex)

			{

				failedImageModels.AddRange(UploadImages);

				ImageUploadCallback?.Invoke(successImageModels, failedImageModels); //调用回调函数：在回调函数中主要是修改上传状态，然后保存至数据库



				TrackedMessage trackedMessage = new TrackedMessage("上传节点图片(从云端拷贝)时出错！", MessageType.Error, ex);

				EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

			}

		}



	}

}
