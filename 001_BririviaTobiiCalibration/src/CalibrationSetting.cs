/*
 * Holds one named calibration configuration: whether calibration starts on its own, whether to
 * move on after each point, and how each point's calibration begins (PointCalibrationStartModes),
 * with a time for the automatic case. It also holds the list of CalibrationPoint objects. Scalar
 * setters raise PropertyChanged only on a real change. The point list is created once in the
 * constructor and, from outside the class, can only be edited in place. Clone copies the scalars
 * and clones each point, and CreateNewCalibrationSetting builds a starter setting with five
 * points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Bririvia.TobiiCalibration
{
    /// <summary>
    /// キャリブレーションの設定を保持する
    /// </summary>
    public class CalibrationSetting : ICloneable, INotifyPropertyChanged
    {
        /// <summary>コンストラクタ</summary>
        public CalibrationSetting()
        {
            // Creating the list here lets CreateNewCalibrationSetting fill it with a collection
            // initializer and lets Clone add to it. Because the setter is private, outside code
            // can change the list's contents but can never replace it or set it to null.
            CalibrationPoints = new List<CalibrationPoint>();
        }

        /// <summary>キャリブレーション設定名</summary>
        private string m_name;

        /// <summary>キャリブレーションの自動開始を行うかどうかであり、trueで自動開始を行う。</summary>
        private bool m_autoStartEnabled;

        /// <summary>キャリブレーションの自動開始を行うかどうかであり、trueで自動開始を行う。</summary>
        public bool AutoStartEnabled
        {
            get
            {
                return m_autoStartEnabled;
            }
            set
            {
                // Assigning the current flag again, such as false onto false, raises no notice.
                if( m_autoStartEnabled != value )
                {
                    m_autoStartEnabled = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "AutoStartEnabled" ) );
                }
            }
        }

        /// <summary>各ポイントをキャリブレーションし終わったときに、次のポイントに移動するかどうかのフラグ</summary>
        private bool m_mooveToNexPoint;

        /// <summary>各ポイントをキャリブレーションし終わったときに、次のポイントに移動するかどうかのフラグ</summary>
        public bool MooveToNexPoint
        {
            get
            {
                return m_mooveToNexPoint;
            }
            set
            {
                if( m_mooveToNexPoint != value )
                {
                    m_mooveToNexPoint = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "MooveToNexPoint" ) );
                }
            }
        }

        /// <summary>各ポイントのキャリブレーションを開始するピアのモードであり、自動でやるか、キー押下で行かを指定する。</summary>
        private PointCalibrationStartModes m_pointCalibrationStartMode;
        public PointCalibrationStartModes PointCalibrationStartMode
        {
            get
            {
                return m_pointCalibrationStartMode;
            }
            set
            {
                // Enum comparison by underlying value. Re-assigning the current mode raises
                // nothing.
                if( m_pointCalibrationStartMode != value )
                {
                    m_pointCalibrationStartMode = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "PointCalibrationStartMode" ) );
                }
            }
        }


        /// <summary>自動開始の場合に、自動でキャリブレーションを行う時間</summary>
        private double m_pointCalibrationAutoStartTime;

        /// <summary>自動開始の場合に、自動でキャリブレーションを行う時間</summary>
        public double PointCalibrationAutoStartTime
        {
            get
            {
                return m_pointCalibrationAutoStartTime;
            }
            set
            {
                // Exact double comparison. Assigning 2.0 when the value is already 2.0 raises
                // nothing, and any other value, however close, raises one notice.
                if( m_pointCalibrationAutoStartTime != value )
                {
                    m_pointCalibrationAutoStartTime = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "PointCalibrationAutoStartTime" ) );
                }
            }
        }


        /// <summary>ID</summary>
        public string ID
        {
            // Auto-property with no change notice, unlike Name.
            get;
            set;
        }

        /// <summary>Name</summary>
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // Culture-sensitive comparison. Null to null counts as unchanged, and null to any
                // name raises one notice.
                if( String.Compare( m_name, value, StringComparison.CurrentCulture ) != 0 )
                {
                    m_name = value;
                    OnPropertyChanged( new PropertyChangedEventArgs( "Name" ) );
                }
            }
        }


        /// <summary>キャリブレーションを行うCalibrationPoint(s)</summary>
        public List<CalibrationPoint> CalibrationPoints
        {
            get;
            private set;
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
        public CalibrationSetting Clone()
        {
            // The new instance already holds an empty point list, created by its constructor.
            CalibrationSetting retVal = new CalibrationSetting();

            retVal.ID = ID;
            retVal.Name = Name;
            retVal.AutoStartEnabled = this.AutoStartEnabled;
            retVal.MooveToNexPoint = this.MooveToNexPoint;
            retVal.PointCalibrationStartMode = this.PointCalibrationStartMode;
            retVal.PointCalibrationAutoStartTime = this.PointCalibrationAutoStartTime;

            // Clearing first means the copy's list ends up holding only clones of this setting's
            // points, in the same order.
            retVal.CalibrationPoints.Clear();
            foreach( CalibrationPoint calibPoint in this.CalibrationPoints )
            {
                // Each point is cloned, not shared. For example, setting X from 10 to 20 on a
                // point in the copy leaves the source point at 10.
                retVal.CalibrationPoints.Add( calibPoint.Clone() );
            }

            return retVal;
        }


        /// <summary>新規作成時のキャリブレーション設定</summary>
        public static CalibrationSetting CreateNewCalibrationSetting()
        {
            // Builds a starter setting. Its ID is the local clock formatted as yyyyMMddHHmmssfff,
            // a 17-digit string down to milliseconds, so two settings made within the same
            // millisecond get equal IDs. The CalibrationPoints entry is a collection initializer:
            // it calls Add on the list the constructor created rather than assigning a new list.
            // The other starter values are key-press start, no automatic start or advance, and a
            // 2.0 automatic start time.
            return
                new CalibrationSetting()
                {
                    ID = DateTime.Now.ToString( "yyyyMMddHHmmssfff" ),
                    Name = "新規キャリブレーション設定",
                    AutoStartEnabled = false,
                    MooveToNexPoint = false,
                    PointCalibrationStartMode = PointCalibrationStartModes.KeyPress,
                    PointCalibrationAutoStartTime = 2.0d,
                    CalibrationPoints =
                    {
                        new CalibrationPoint()
                        {
                            // The five points sit at the four corners inset by 10 and at the
                            // centre, on the 0 to 100 scale: (10,10), (90,10), (50,50), (10,90)
                            // and (90,90). Each uses an image size of 100 by 100 and RepeatSound
                            // true, and leaves ImageFile, AnimationID and SoundFile null.
                            X = 10,
                            Y = 10,
                            ImageWidth = 100,
                            ImageHeight = 100,
                            RepeatSound = true
                        },
                        new CalibrationPoint()
                        {
                            X = 90,
                            Y = 10,
                            ImageWidth = 100,
                            ImageHeight = 100,
                            RepeatSound = true
                        },
                        new CalibrationPoint()
                        {
                            X = 50,
                            Y = 50,
                            ImageWidth = 100,
                            ImageHeight = 100,
                            RepeatSound = true
                        },
                        new CalibrationPoint()
                        {
                            X = 10,
                            Y = 90,
                            ImageWidth = 100,
                            ImageHeight = 100,
                            RepeatSound = true
                        },
                        new CalibrationPoint()
                        {
                            X = 90,
                            Y = 90,
                            ImageWidth = 100,
                            ImageHeight = 100,
                            RepeatSound = true
                        }
                    }
                };
        }

        #region INotifyPropertyChangedインターフェイスの実装
        /// <summary>データプロパティに値が設定された時に呼ばれるイベント</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( PropertyChangedEventArgs e )
        {
            if( PropertyChanged != null )
            {
                // Runs every subscribed handler with this setting as the sender. With no
                // subscribers the event is null and nothing is called.
                PropertyChanged( this, e );
            }
        }
        #endregion

    }
}
