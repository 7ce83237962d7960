/*
 * Holds the calibration settings and animation settings for the process in one lazily created
 * instance, and loads them from or saves them to an XML file under the user's local application
 * data folder. Load replaces both lists with the file's contents, or adds a default calibration
 * setting when no file exists, then rebuilds the ID-to-animation dictionary. GetAnimation reads
 * only that dictionary, so after AnimationSettings changes, UpdateAnimationDictionary must run
 * before lookups see the change. Save and Load both go through CalibrationSettingData, the root
 * type given to XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;

namespace Bririvia.TobiiCalibration
{
    internal class CalibrationSettingManager
    {
        const String c_fileName = "CalibrationSettings.xml";

        /// <summary>
        /// Created on the first read of Instance; there is no lock around that creation.
        /// </summary>
        static CalibrationSettingManager s_instance;

        /// <summary>
        /// Lookup by animation ID, rebuilt from AnimationSettings by UpdateAnimationDictionary.
        /// </summary>
        private Dictionary<String, CalibrationPointAnimationSetting> m_animationDictionary;

        private CalibrationSettingManager()
        {
            this.Settings = new List<CalibrationSetting>();
            this.AnimationSettings = new List<CalibrationPointAnimationSetting>();

            m_animationDictionary = new Dictionary<String, CalibrationPointAnimationSetting>();
        }

        public static CalibrationSettingManager Instance
        {
            get { return s_instance ?? (s_instance = new CalibrationSettingManager()); }
        }

        public List<CalibrationSetting> Settings { get; private set; }
        public List<CalibrationPointAnimationSetting> AnimationSettings { get; private set; }

        public CalibrationPointAnimationSetting GetAnimation(String animationID)
        {
            // An ID that is not in the dictionary gives null.
            if (m_animationDictionary.ContainsKey(animationID))
            {
                return m_animationDictionary[animationID];
            }
            return null;
        }

        public void UpdateAnimationDictionary()
        {
            m_animationDictionary.Clear();
            foreach (var anim in this.AnimationSettings)
            {
                // The indexer overwrites, so when two animations share an ID, the later one in the
                // list wins.
                m_animationDictionary[anim.ID] = anim;
            }
        }

        public void Save()
        {
            var filePath = GetSettingFilePath();
            var folder = System.IO.Path.GetDirectoryName(filePath);
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            // Open the file for writing
            using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                // Write the settings out to disk
                XmlSerializer serializer = new XmlSerializer(typeof(CalibrationSettingData));
                var settingData = new CalibrationSettingData();
                settingData.CalibrationSettings.AddRange(this.Settings);
                settingData.AnimationSettings.AddRange(this.AnimationSettings);
                serializer.Serialize(stream, settingData);
            }
        }

        public void Load()
        {
            var filePath = GetSettingFilePath();
            if (System.IO.File.Exists(filePath))
            {
                // If the file exists, open the file.
                using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                {
                    // Deserialize the settings from the file
                    XmlSerializer serializer = new XmlSerializer(typeof(CalibrationSettingData));
                    // The lists are cleared only after Deserialize returns, so a file that fails
                    // to deserialize leaves the current settings as they were.
                    var settingData = (CalibrationSettingData)serializer.Deserialize(stream);
                    this.Settings.Clear();
                    this.Settings.AddRange(settingData.CalibrationSettings);
                    this.AnimationSettings.Clear();
                    this.AnimationSettings.AddRange(settingData.AnimationSettings);
                }
            }
            else
            {
                // reset to default
                var defaultSetting = CalibrationSetting.CreateNewCalibrationSetting();
                defaultSetting.Name = "既定のキャリブレーション";
                this.Settings.Add(defaultSetting);
            }

            this.UpdateAnimationDictionary();
        }

        static string GetSettingFilePath()
        {
            // The path is built as local application data, then the assembly's company, then its
            // product, then the file name; a folder level is skipped when its attribute is
            // missing.
            string dataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var companyAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (companyAttributes != null && companyAttributes.Length > 0)
            {
                dataFolder = System.IO.Path.Combine(dataFolder, ((AssemblyCompanyAttribute)companyAttributes[0]).Company);
            }
            var productAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (productAttributes != null && productAttributes.Length > 0)
            {
                dataFolder = System.IO.Path.Combine(dataFolder, ((AssemblyProductAttribute)productAttributes[0]).Product);
            }

            return System.IO.Path.Combine(dataFolder, CalibrationSettingManager.c_fileName);
        }
    }

    /// <summary>
    /// XmlSerializer needs this public type, its parameterless constructor and its public get/set
    /// properties; the constructor creates the lists so a new instance starts with empty ones to
    /// fill.
    /// </summary>
    public class CalibrationSettingData
    {
        public CalibrationSettingData()
        {
            this.CalibrationSettings = new List<CalibrationSetting>();
            this.AnimationSettings = new List<CalibrationPointAnimationSetting>();
        }

        public List<CalibrationSetting> CalibrationSettings { get; set; }
        public List<CalibrationPointAnimationSetting> AnimationSettings { get; set; }
    }

}
