/*
 * Holds the settings for one calibration point: its position on a 0 to 100 scale of screen width
 * and height, an image file and size, an animation ID, and a sound file with a repeat flag. Each
 * setter stores the new value and raises PropertyChanged with the property's name, but only when
 * the value actually differs, so bound views are not told about repeated assignments. Clone builds
 * an independent copy through the same setters. CalibrationSetting keeps lists of these points and
 * clones them one by one.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Animation;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// キャリブレーションのポイントを記録する。
    /// </summary>
    public class CalibrationPoint : ICloneable, INotifyPropertyChanged
    {
        /// <summary>コンストラクタ</summary>
        public CalibrationPoint()
        {
        }

        /// <summary>ポイントのX座標</summary>
        private int m_x;

        /// <summary>ポイントのX座標。スクリーンのwidth、heightを100としたときのポイントの位置。</summary>
        public int X
        {
            get
            {
                return m_x;
            }
            set
            {
                // The comparison with the stored value means a repeated assignment does not
                // notify. For example, setting X to 10 twice raises one event, not two.
                if( m_x != value )
                {
                    m_x = value;
                    // The name string must match the property name exactly, because WPF bindings
                    // pick out notices by that name. If X is renamed without updating this string,
                    // bound views stop refreshing.
                    OnPropertyChanged( new PropertyChangedEventArgs( "X" ) );
                }
            }
        }

        /// <summary>ポイントのY座標</summary>
        private int m_y;

        /// <summary>ポイントのY座標。スクリーンのwidth、heightを100としたときのポイントの位置。</summary>
        public int Y
        {
            get
            {
                return m_y;
            }
            set
            {
                if( m_y != value )
                {
                    m_y = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "Y" ) );
                }
            }
        }

        /// <summary>ポイントに表示するイメージのファイルパス</summary>
        private string m_imageFile;

        /// <summary>ポイントに表示するイメージのファイルパス</summary>
        public string ImageFile
        {
            get
            {
                return m_imageFile;
            }
            set
            {
                // Culture-sensitive String.Compare decides whether the value changed. It treats
                // two nulls as equal and null as less than any string. So assigning null to a null
                // path raises nothing, while going from null to a path, or back, raises one event.
                if( String.Compare( m_imageFile, value, StringComparison.CurrentCulture ) != 0 )
                {
                    m_imageFile = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "ImageFile" ) );
                }
            }
        }

        /// <summary>ポイントに表示するイメージの幅相対的なスクリーンサイズの大きさ</summary>
        private int m_imageWidth;

        /// <summary>ポイントに表示するイメージの幅相対的なスクリーンサイズの大きさ</summary>
        public int ImageWidth
        {
            get
            {
                return m_imageWidth;
            }
            set
            {
                // Same exact-inequality rule as X. Assigning 100 to a width that is already 100
                // raises nothing.
                if( m_imageWidth != value )
                {
                    m_imageWidth = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "ImageWidth" ) );
                }
            }
        }

        /// <summary>ポイントに表示するイメージの高さ相対的なスクリーンサイズの大きさ</summary>
        private int m_imageHeight;

        /// <summary>ポイントに表示するイメージの高さ相対的なスクリーンサイズの大きさ</summary>
        public int ImageHeight
        {
            get
            {
                return m_imageHeight;
            }
            set
            {
                if( m_imageHeight != value )
                {
                    m_imageHeight = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "ImageHeight" ) );
                }
            }
        }

        /// <summary>ポイントに表示するアニメーションのID</summary>
        private string m_animationID;

        /// <summary>ポイントに表示するアニメーションのID</summary>
        public string AnimationID
        {
            get
            {
                return m_animationID;
            }
            set
            {
                // Same culture-sensitive rule as ImageFile. A notice is raised only when the
                // current culture ranks the new ID differently from the stored one.
                if( String.Compare( m_animationID, value, StringComparison.CurrentCulture ) != 0 )
                {
                    m_animationID = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "AnimationID" ) );
                }
            }
        }

        /// <summary>ポイントのカレントジェクションで鳴らす音声のファイルパス</summary>
        private string m_soundFile;

        /// <summary>ポイントのカレントジェクションで鳴らす音声のファイルパス</summary>
        public string SoundFile
        {
            get
            {
                return m_soundFile;
            }
            set
            {
                if( String.Compare( m_soundFile, value, StringComparison.CurrentCulture ) != 0 )
                {
                    m_soundFile = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "SoundFile" ) );
                }
            }
        }

        /// <summary>キャリブレーション中に、鳴らす音声を繰返し鳴らすかどうかのフラグ</summary>
        private bool m_repeatSound;

        /// <summary>キャリブレーション中に、鳴らす音声を繰返し鳴らすかどうかのフラグ</summary>
        public bool RepeatSound
        {
            get
            {
                return m_repeatSound;
            }
            set
            {
                if( m_repeatSound != value )
                {
                    m_repeatSound = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "RepeatSound" ) );
                }
            }
        }


        /// <summary>ICloneableの実装</summary>
        // 返り値の型を無視できる「明示的インターフェイスの実装」のように、
        // 呼び出しが省略できて、記述できるメソッドをあわせるため、
        // ICloneableのほかに Clone()を実装する。
        object ICloneable.Clone()
        {
            // Delegates to the typed Clone, so both entry points produce the same copy. Callers
            // that hold only an ICloneable get it back as object and must cast it.
            return Clone();
        }

        /// <summary>レコードを複製して新たに作る。</summary>
        /// <returns>複製されたオブジェクト</returns>
        public CalibrationPoint Clone()
        {
            // The initializer assigns through the setters, but the fresh instance has no
            // subscribers yet, so those notices reach no one. Handlers attached to this point are
            // not carried over. String values are shared references, and .NET strings cannot be
            // changed in place, so a later assignment on either point never shows in the other.
            return new CalibrationPoint()
            {
                X = X,
                Y = Y,
                ImageFile = ImageFile,
                ImageWidth = ImageWidth,
                ImageHeight = ImageHeight,
                AnimationID = AnimationID,
                SoundFile = SoundFile,
                RepeatSound = RepeatSound,
            };
        }

        #region INotifyPropertyChangedインターフェイスの実装
        /// <summary>データプロパティに値が設定された時に呼ばれるイベント</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( PropertyChangedEventArgs e )
        {
            // With no subscribers the event field is null, and this check skips the call.
            // Otherwise every handler runs in subscription order, with this point as the sender.
            if( PropertyChanged != null )
            {
                PropertyChanged( this, e );
            }
        }
        #endregion

    }
}
