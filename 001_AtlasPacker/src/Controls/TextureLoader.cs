/*
 * Turns image files into small, frozen preview bitmaps on a single background task. LoadTexture
 * queues a request and starts the task on its first call. The task then takes requests from the
 * queue without end, resizes each readable file with Magick.NET and passes the bitmap, or null, to
 * the request's callback on that background thread.
 */
using ImageMagick;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AtlasPacker.Controls
{
	public static class TextureLoader
	{
		private class LoaderTask
		{
			public LoaderSettings Settings;

			private int m_TotalCount;

			private ConcurrentQueue<Request> m_queue;

			private LoaderTask() { }
			public LoaderTask(ConcurrentQueue<Request> queue)
			{
				m_queue = queue;
			}
			public void Execute()
			{
				m_TotalCount = m_queue.Count;

				while (true)
				{
					// With an empty queue the loop checks again at once, and Execute never
					// returns.
					if (m_queue.Count == 0)
					{
						continue;
					}

					// The total rises to the largest queue length seen, so the fraction stays
					// between 0 and 1 when requests arrive during loading.
					m_TotalCount = Math.Max(m_TotalCount, m_queue.Count);

					// The UI thread enqueues while this task dequeues, so the queue is a concurrent one.
					m_queue.TryDequeue(out Request next);
					// The fraction is the share already taken: with a total of 4 and 3 left after
					// dequeuing, it reports 0.25.
					Settings.ProgressCallback?.Invoke($"Loading Texture {next.TextureName}", 1 - (float)(m_queue.Count) / m_TotalCount);
					try
					{
						next.Execute();
					}
					catch (MagickException)
					{
						// A file Magick.NET can't read gives no preview, as a missing file does, and
						// the loader goes on with the next request.
						next.InvokeCallback();
					}
					Settings.ProgressCallback?.Invoke("Done", 0);
				}
			}
		}

		public struct LoaderSettings
		{
			public LoaderSettings(Action<string, float> progressCallback = null)
			{
				m_progressCallback = progressCallback;
			}

			private Action<string, float> m_progressCallback;
			public Action<string, float> ProgressCallback
			{
				get => m_progressCallback;
				set => m_progressCallback = value;
			}
		}

		private struct Request
		{
			public Request(string path , Action<BitmapSource> callback, LoaderSettings settings, Point targetSize)
			{
				m_path = path;
				m_callback = callback;
				m_settings = settings;
				m_targetSize = targetSize;
				m_textureName = "";
				// A null or empty path leaves the name empty.
				if (path != string.Empty && path != null)
				{
					m_textureName = System.IO.Path.GetFileName(path);
				}
				result = null;
			}

			private string m_path;

			private LoaderSettings m_settings;

			private Action<BitmapSource> m_callback;

			private Point m_targetSize;

			private BitmapSource result;

			private string m_textureName;
			public string TextureName
			{
				get => m_textureName;
			}

			public void Execute()
			{
				// A null or missing path skips loading, so the callback receives null.
				if (m_path != null && System.IO.File.Exists(m_path))
				{
					using (MagickImage image = new MagickImage(m_path))
					{
						image.Resize(128, 128);

						if (image != null)
						{
							result = image.ToBitmapSource();

							image.Dispose();

							// Freezing lets threads other than the loader's, such as the UI
							// thread, use the bitmap.
							result.Freeze();
						}
					}
				}

				InvokeCallback();
			}

			public void InvokeCallback()
			{
				m_callback?.Invoke(result);
			}
		}

		static TextureLoader()
		{
			queue = new ConcurrentQueue<Request>();
			loaderObject = new LoaderTask(queue);
			loaderProcess = new Task(loaderObject.Execute);
		}

		static ConcurrentQueue<Request> queue;
		private static LoaderTask loaderObject;
		private static Task loaderProcess;

		private static LoaderSettings m_Settings;

		public static LoaderSettings Settings
		{
			get => m_Settings;
			set => m_Settings = value;
		}

		public static void LoadTexture(string previewTexturePath, Action<BitmapSource> callback)
		{
			queue.Enqueue(new Request(previewTexturePath, callback, loaderObject.Settings, new Point(128, 128)));

			// Only the first call starts the task, and Settings is copied into the loader at that
			// point, so later assignments don't reach it.
			if (loaderProcess.Status == TaskStatus.Created)
			{
				loaderObject.Settings = m_Settings;
				loaderProcess.Start();
			}
		}
	}
}
