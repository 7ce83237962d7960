/*
 * Describes how a calibration point's image is animated. A settings record holds an ID, a name,
 * repeat and reverse flags, values used while calibration runs (whether to animate, a reduce time
 * and ratio, a rotation speed) and a list of key frames. Each key frame holds a time in seconds, a
 * scale, an angle, an easing function name and a WPF EasingMode. Both classes raise
 * PropertyChanged only when a setter changes a stored value. The setting's Clone copies every key
 * frame through the frame's own Clone, so the copy shares no frame objects with the source.
 */
using System; // String
using System.Collections.Generic; // List
using System.ComponentModel; // INotifyPropertyChanged

// KeyFrameのアニメーション定義に使用
using System.Windows.Media.Animation;
using System.Windows;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// キャリブレーションポイントのアニメーション設定
    /// </summary>
    public class CalibrationPointAnimationSetting : ICloneable, INotifyPropertyChanged
    {
        public CalibrationPointAnimationSetting()
        {
            // The list exists from construction, so KeyFrames is non-null and Clone can add frames
            // to a new instance without a null check. This holds unless a caller later assigns
            // null through the setter.
            m_keyFrames = new List<CalibrationPointAnimationKeyFrame>();

            // These defaults go through the setters, but nothing is subscribed yet, so no notices
            // are seen. ReduceTime starts at 0.500 and ReduceRatio at 0.5, while RotationSpeed
            // stays 0.0 and Repeat and Reverse stay false.
            UseCalibratingAnimation = true;
            ReduceTime = 0.500;
            ReduceRatio = 0.5;
        }


        /// <summary>ID</summary>
        public string ID
        {
            // ID is an auto-property, so changing it raises no PropertyChanged, unlike the other
            // scalar properties.
            get;
            set;
        }

        /// <summary>Name</summary>
        private string m_name;

        /// <summary>Name</summary>
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // String.Compare with ignoreCase false compares case-sensitively under the current
                // culture. For example, changing "Spin" to "spin" raises a notice, while assigning
                // null to a null name does not.
                if( String.Compare( m_name, value, false ) != 0 )
                {
                    m_name = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "Name" ) );
                }
            }
        }

        /// <summary>アニメーションを繰り替えしやるかどうか</summary>
        private bool m_repeat;

        /// <summary>アニメーションを繰り替えしやるかどうか</summary>
        public bool Repeat
        {
            get
            {
                return m_repeat;
            }
            set
            {
                if( m_repeat != value )
                {
                    m_repeat = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "Repeat" ) );
                }
            }
        }

        /// <summary>アニメーションを逆流させるかどうか</summary>
        private bool m_reverse;

        /// <summary>アニメーションを逆流させるかどうか</summary>
        public bool Reverse
        {
            get
            {
                return m_reverse;
            }
            set
            {
                if( m_reverse != value )
                {
                    m_reverse = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "Reverse" ) );
                }
            }
        }


        /// <summary>アニメーションのキーフレーム情報</summary>
        private List<CalibrationPointAnimationKeyFrame> m_keyFrames;

        /// <summary>アニメーションのキーフレーム情報</summary>
        public List<CalibrationPointAnimationKeyFrame> KeyFrames
        {
            get
            {
                return m_keyFrames;
            }
            set
            {
                // Replacing the list raises no PropertyChanged and accepts null. Adding or
                // removing frames raises nothing either, since List<T> has no change events.
                m_keyFrames = value;
            }
        }


        /// <summary>キャリブレーション中アニメーションを使用するかどうか</summary>
        private bool m_useCalibratingAnimation;

        /// <summary>キャリブレーション中アニメーションを使用するかどうか</summary>
        public bool UseCalibratingAnimation
        {
            get
            {
                return m_useCalibratingAnimation;
            }
            set
            {
                if( m_useCalibratingAnimation != value )
                {
                    m_useCalibratingAnimation = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "UseCalibratingAnimation" ) );
                }
            }
        }

        /// <summary>キャリブレーション中表示の速度を調整する時間</summary>
        private double m_reduceTime;

        /// <summary>キャリブレーション中表示の速度を調整する時間</summary>
        public double ReduceTime
        {
            get
            {
                return m_reduceTime;
            }
            set
            {
                // Plain != on doubles means any numeric change, however small, notifies. Assigning
                // NaN notifies every time, because NaN never equals itself.
                if( m_reduceTime != value )
                {
                    m_reduceTime = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "ReduceTime" ) );
                }
            }
        }


        /// <summary>キャリブレーション中シュリンク時の比率</summary>
        private double m_reduceRatio;

        /// <summary>キャリブレーション中シュリンク時の比率</summary>
        public double ReduceRatio
        {
            get
            {
                return m_reduceRatio;
            }
            set
            {
                // Same exact comparison as ReduceTime. Setting 0.5 on the default 0.5 raises
                // nothing.
                if( m_reduceRatio != value )
                {
                    m_reduceRatio = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "ReduceRatio" ) );
                }
            }
        }

        /// <summary>キャリブレーション中に回転するスピード</summary>
        private double m_rotationSpeed;

        /// <summary>キャリブレーション中に回転するスピード</summary>
        public double RotationSpeed
        {
            get
            {
                return m_rotationSpeed;
            }

            set
            {
                if( m_rotationSpeed != value )
                {
                    m_rotationSpeed = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "RotationSpeed" ) );
                }
            }
        }


        /// <summary>ICloneableの実装</summary>
        // 返り値の型を無視できる「明示的インターフェイスの実装」のように、
        // 呼び出しが省略できて、記述できるメソッドをあわせるため、
        // ICloneableのほかに Clone()を実装する。
        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>レコードを複製して新たに作る。</summary>
        /// <returns>複製されたオブジェクト</returns>
        public CalibrationPointAnimationSetting Clone()
        {
            // The new instance's constructor has already set its defaults and created an empty
            // frame list. The copied values below overwrite those defaults.
            CalibrationPointAnimationSetting retVal = new CalibrationPointAnimationSetting();

            // ID is copied as it is, so the copy carries the same identifier string as the source.
            retVal.ID = ID;
            retVal.Name = Name;
            retVal.Repeat = Repeat;
            retVal.Reverse = Reverse;
            retVal.UseCalibratingAnimation = UseCalibratingAnimation;
            retVal.ReduceRatio = ReduceRatio;
            retVal.ReduceTime = ReduceTime;
            retVal.RotationSpeed = RotationSpeed;

            // KeyFrames must be non-null here, or foreach throws NullReferenceException. Each
            // frame is cloned and frame order is kept, so editing a frame in the copy leaves the
            // source untouched. With zero frames the copy's list stays empty.
            foreach( CalibrationPointAnimationKeyFrame animationKeyFrame in KeyFrames )
            {
                retVal.KeyFrames.Add( animationKeyFrame.Clone() );
            }

            return retVal;
        }

        #region INotifyPropertyChangedインターフェイスの実装
        /// <summary>データプロパティに値が設定された時に呼ばれるイベント</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( PropertyChangedEventArgs e )
        {
            if( PropertyChanged != null )
            {
                // Runs every subscribed handler with this setting as the sender. With no
                // subscribers the event is null and nothing happens.
                PropertyChanged( this, e );
            }
        }
        #endregion
    }

    /// <summary>
    /// キーフレーム
    /// </summary>
    public class CalibrationPointAnimationKeyFrame : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Every field keeps its default: time, scale and angle are 0.0, EasingFunction is null,
        /// and EasingMode is EaseIn, the enum's zero member.
        /// </summary>
        public CalibrationPointAnimationKeyFrame()
        {
        }


        /// <summary>Time</summary>
        private double m_timeInSecond;

        /// <summary>Time</summary>
        public double TimeInSecond
        {
            get
            {
                return m_timeInSecond;
            }
            set
            {
                // Exact double comparison, as in the other numeric setters. For example, setting
                // TimeInSecond from 0.0 to 0.25 raises one notice, and setting 0.25 again raises
                // none.
                if( m_timeInSecond != value )
                {
                    m_timeInSecond = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "TimeInSecond" ) );
                }
            }
        }

        /// <summary>Scale</summary>
        private double m_scale;

        /// <summary>Scale</summary>
        public double Scale
        {
            get
            {
                return m_scale;
            }
            set
            {
                if( m_scale != value )
                {
                    m_scale = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "Scale" ) );
                }
            }
        }


        /// <summary>Angle</summary>
        private double m_angle;

        /// <summary>Angle</summary>
        public double Angle
        {
            get
            {
                return m_angle;
            }
            set
            {
                if( m_angle != value )
                {
                    m_angle = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "Angle" ) );
                }
            }
        }


        /// <summary>イージング関数</summary>
        private string m_easingFunction;

        /// <summary>イージング関数</summary>
        public string EasingFunction
        {
            get
            {
                return m_easingFunction;
            }
            set
            {
                // EasingFunction is stored as a name string, not an easing object. The setter only
                // compares and stores it, so any string is accepted, including null or an unknown
                // name.
                if( String.Compare( m_easingFunction, value, false ) != 0 )
                {
                    m_easingFunction = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "EasingFunction" ) );
                }
            }
        }


        /// <summary>EasingMode</summary>
        private EasingMode m_easingMode;

        /// <summary>EasingMode</summary>
        public EasingMode EasingMode
        {
            get
            {
                return m_easingMode;
            }
            set
            {
                // Enum values compare by their underlying integers. A cast value outside the
                // defined members is stored without any check.
                if( m_easingMode != value )
                {
                    m_easingMode = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "EasingMode" ) );
                }
            }
        }



        /// <summary>ICloneableの実装</summary>
        // 返り値の型を無視できる「明示的インターフェイスの実装」のように、
        // 呼び出しが省略できて、記述できるメソッドをあわせるため、
        // ICloneableのほかに Clone()を実装する。
        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>レコードを複製して新たに作る。</summary>
        /// <returns>複製されたオブジェクト</returns>
        public CalibrationPointAnimationKeyFrame Clone()
        {
            // All five properties are copied into the new frame. Its setters fire notices, but
            // with no subscribers on the new frame they go nowhere.
            return new CalibrationPointAnimationKeyFrame()
            {
                TimeInSecond = TimeInSecond,
                Scale = Scale,
                Angle = Angle,
                EasingFunction = EasingFunction,
                EasingMode = EasingMode,
            };
        }

        #region INotifyPropertyChangedインターフェイスの実装
        /// <summary>データプロパティに値が設定された時に呼ばれるイベント</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( PropertyChangedEventArgs e )
        {
            if( PropertyChanged != null )
            {
                // Runs every handler subscribed to this frame, with the frame as the sender.
                PropertyChanged( this, e );
            }
        }
        #endregion
    }
}
