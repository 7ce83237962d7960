/*
 * Loads image files on a worker thread, scales them to a requested size and reports each result
 * through the ImageLoaded event. LoadImageAsync adds a path and size to a shared queue under
 * m_loadingThreadLock and starts a worker if none is running. The worker drains the queue one
 * entry at a time and exits when the queue is empty or the stop flag is set. Scaling fits the
 * image inside the box while keeping its proportions, then re-decodes the pixels into a standalone
 * frozen bitmap so that handlers on other threads can use it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// 背景画像の非同期ロードを担当するクラス
    /// </summary>
    public class ImageLoader : IDisposable
    {
        /// <summary>
        /// Pending (path, target size) requests in arrival order, read and written only under
        /// m_loadingThreadLock.
        /// </summary>
        private Queue<Tuple<string, Size>> m_loadQueue;
        /// <summary>
        /// Non-null while a worker exists; the worker clears it itself under the lock just before
        /// it ends.
        /// </summary>
        private Thread m_loadingThread;
        /// <summary>
        /// Stop flag, 0 to keep running and 1 to stop, read and written with volatile operations
        /// because the worker polls it without the lock.
        /// </summary>
        private byte m_stopLoading;
        private object m_loadingThreadLock;

        public ImageLoader()
        {
            m_loadQueue = new Queue<Tuple<string, Size>>();
            m_loadingThreadLock = new object();
        }
        ~ImageLoader()
        {
            // Both dispose paths only raise the stop flag; they do not wait for the worker.
            Dispose(false);
        }
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }
        private void Dispose(bool disposing)
        {
            StopLoading();
        }

        /// <summary>
        /// 引数で指定したパスにある画像ファイルを、別スレッドで非同期ロードし、指定したサイズに拡大/縮小を行って、ImageLoadedイベントで通知する
        /// </summary>
        /// <param name="path">ロードする画像ファイルのパス</param>
        /// <param name="imageSize">ロードした画像のリサイズ後のサイズ</param>
        public void LoadImageAsync(string path, Size imageSize)
        {
            lock(m_loadingThreadLock) {
                m_loadQueue.Enqueue(new Tuple<string, Size>(path, imageSize));
                // Called while holding the lock, which StartLoading's null check depends on.
                StartLoading();
            }
        }
        /// <summary>
        /// 別スレッドでロード処理を開始する
        /// </summary>
        public void StartLoading()
        {
            // No lock is taken here, so callers must hold m_loadingThreadLock; both callers in
            // this class do.
            if (m_loadingThread == null)
            {
                m_loadingThread = new Thread(LoadImageThreadProc);
                m_loadingThread.Start();
            }
        }
        /// <summary>
        /// 別スレッドでのロード処理を停止する
        /// </summary>
        public void StopLoading()
        {
            // The worker finishes its current image, raises no event for it and exits at its next
            // check.
            Thread.VolatileWrite(ref m_stopLoading, 1);
        }
        /// <summary>
        /// ロードするファイルのキューをクリアする
        /// </summary>
        public void ClearLoadingQueue()
        {
            lock (m_loadingThreadLock)
            {
                m_loadQueue.Clear();
            }
        }
        private void LoadImageThreadProc()
        {
            Tuple<string, Size> loadData = null;

            while (Thread.VolatileRead(ref m_stopLoading) == 0)
            {
                loadData = null;
                lock (m_loadingThreadLock) {
                    if (m_loadQueue.Count > 0)
                    {
                        loadData = m_loadQueue.Dequeue();
                    }
                }
                // An empty queue ends the thread instead of waiting; the next LoadImageAsync
                // starts a new one.
                if (loadData == null || Thread.VolatileRead(ref m_stopLoading) == 1)
                {
                    break;
                }
                BitmapSource image = null;
                // If a load throws, the exception is swallowed and the event still fires with a
                // null Image.
                try
                {
                    image = LoadImage(loadData.Item1, loadData.Item2);
                    // Freezing makes the bitmap usable from the thread that handles the event.
                    image.Freeze();
                }
                catch (Exception)
                { }
                // Checked again after the slow load so that no event is raised once stopping was
                // requested.
                if (Thread.VolatileRead(ref m_stopLoading) == 1)
                {
                    break;
                }
                // Handlers run on this worker thread, not the thread that queued the request.
                OnImageLoaded(new ImageLoadedEventArgs(loadData.Item1, image));
            }
            lock (m_loadingThreadLock)
            {
                m_loadingThread = null;
                // A request queued after the empty check saw a non-null m_loadingThread and
                // started nothing, so the worker restarts here to pick it up.
                if (Thread.VolatileRead(ref m_stopLoading) == 0 && m_loadQueue.Count > 0)
                {
                    StartLoading();
                }
            }
        }
        public static BitmapSource LoadImage(string path, Size imageSize)
        {
            BitmapSource image = null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // OnLoad decodes the whole image now, so the file can be closed when the using
                // block ends.
                image = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
            }
            // Fractional sizes are truncated, so 399.9 becomes 399.
            return GetScaleTransformedBitmap(image, (int)imageSize.Width, (int)imageSize.Height, true);
        }
        private static BitmapSource GetScaleTransformedBitmap(BitmapSource source, int width, int height, bool keepAspectRatio)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            var scaleHeight = height;
            var scaleWidth = width;
            // Fits the box, e.g. 800x600 into 400x400: widthScale 0.5 is below heightScale 0.667,
            // so the height becomes 600*0.5 = 300 and the result is 400x300.
            if(scaleHeight != 0 && scaleWidth != 0)
            {
                if(keepAspectRatio)
                {
                    var widthScale = (double)scaleWidth / source.PixelWidth;
                    var heightScale = (double)scaleHeight / source.PixelHeight;
                    if(widthScale < heightScale)
                    {
                        scaleHeight = (int)(source.PixelHeight * widthScale);
                    }
                    else
                    {
                        scaleWidth = (int)(source.PixelWidth * heightScale);
                    }
                }
            }
            // With one side zero, the other sets the factor, e.g. width 0 and height 300 on
            // 800x600 gives factor 0.5 and width 400; if both are zero, the original size is kept.
            if(scaleWidth == 0)
            {
                var factor = 1.0;
                if(height != 0)
                {
                    factor = (double)height / source.PixelHeight;
                }
                scaleWidth = (int)(source.PixelWidth * factor);
            }
            if(scaleHeight ==0)
            {
                var factor = 1.0;
                if(width != 0)
                {
                    factor = (double)width / source.PixelWidth;
                }
                scaleHeight = (int)(source.PixelHeight * factor);
            }

            var scaleX = (double)scaleWidth / source.PixelWidth;
            var scaleY = (double)scaleHeight / source.PixelHeight;
            var trans = source;
            // At scale 1 on both axes the transform is skipped.
            if(scaleX != 1.0 || scaleY != 1.0)
            {
                var tb = new TransformedBitmap();
                tb.BeginInit();
                tb.Source = source;
                tb.Transform = new System.Windows.Media.ScaleTransform(scaleX, scaleY);
                tb.EndInit();
                trans = tb;
            }

            // Encoding to BMP and decoding with OnLoad turns the transform into a separate, fully
            // loaded frame that no longer depends on the source or the disposed stream.
            var encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(trans));
            using(var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Seek(0, SeekOrigin.Begin);
                trans = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
            }
            return trans;
        }

        #region ImageLoaded Event

        public event EventHandler<ImageLoadedEventArgs> ImageLoaded;

        private void OnImageLoaded(ImageLoadedEventArgs e)
        {
            var h = ImageLoaded;
            if (h != null)
            {
                h(this, e);
            }
        }

        #endregion
    }

    public class ImageLoadedEventArgs : EventArgs
    {
        public ImageLoadedEventArgs(string path, BitmapSource image)
        {
            Path = path;
            Image = image;
        }
        public string        Path { get; private set; }
        /// <summary>
        /// Null when loading or scaling the file failed.
        /// </summary>
        public BitmapSource Image { get; private set; }
    }
}
