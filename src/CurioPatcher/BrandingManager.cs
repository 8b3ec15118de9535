/*
 * Loads optional look-and-feel settings for the patcher. A single shared instance is built on
 * first access. It marks the program as branded when a "Branding" folder sits next to the
 * executable, and reads branding.json from there into BrandConfig. A missing folder or file, or
 * any read or parse error, leaves every setting at its default. TryGetBrandedFile resolves other
 * file names inside that same folder.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Windows;

namespace CurioPatcher
{
    public class BrandingManager
    {
        /// <summary>
        /// Only DataMember properties are read, matched by their JSON key names. IsRequired=false
        /// lets a file omit any key.
        /// </summary>
        [DataContract]
        public class BrandConfig
        {
            [DataMember(Name = "patcherTitle", IsRequired = false)]
            public string PatcherTitle { get; set; } = "Curio Patcher";

            [DataMember(Name = "clientTitle", IsRequired = false)]
            public string ClientTitle { get; set; } = "Curio";

            /// <summary>
            /// Colours are strings in #AARRGGBB form, as the defaults show.
            /// </summary>
            [DataMember(Name = "borderColor", IsRequired = false)]
            public string BorderColor { get; set; } = "#FF000000";
            
            [DataMember(Name = "borderWidth", IsRequired = false)]
            public int BorderWidth { get; set; } = 1;
            
            [DataMember(Name = "textColor", IsRequired = false)]
            public string TextColor { get; set; } = "#FF000000";

            [DataMember(Name = "backgroundColor", IsRequired = false)]
            public string BackgroundColor { get; set; } = "#FFFFFFFF";
            
            [DataMember(Name = "progressColor", IsRequired = false)]
            public string ProgressColor { get; set; } = "#FF006CCF";
            
            [DataMember(Name = "windowWidth", IsRequired = false)]
            public int WindowWidth { get; set; } = 300;

            [DataMember(Name = "windowHeight", IsRequired = false)]
            public int WindowHeight { get; set; } = 450;

            [DataMember(Name = "progressPos", IsRequired = false)]
            public int ProgressPos { get; set; } = 385;

            // The serializer runs no constructor: start from the defaults, so that the keys a file leaves out keep them.
            [OnDeserializing]
            private void SetDefaults(StreamingContext context)
            {
                // A constructed instance runs the property initializers. Copying every public
                // property from it gives the missing keys those default values.
                var defaults = new BrandConfig();
                foreach (var property in typeof(BrandConfig).GetProperties())
                    property.SetValue(this, property.GetValue(defaults));
            }
        }

        private static BrandingManager ms_Instance;
        /// <summary>
        /// The instance, including its single read of branding.json, is created on first access and
        /// reused after that.
        /// </summary>
        public static BrandingManager Instance => ms_Instance ?? (ms_Instance = new BrandingManager());    

        /// <summary>
        /// This cast requires Application.Current to be an App.
        /// </summary>
        public App Program => (App)Application.Current;
        public BrandConfig Config { get; private set; }
        public bool Branded { get; }
        public string BrandingFolder { get; }

        private BrandingManager()
        {
            BrandingFolder = Path.Combine(AppContext.BaseDirectory, "Branding");
            // Branded depends only on the folder existing, not on branding.json being present.
            Branded = Directory.Exists(BrandingFolder);

            ReadConfig();
        }

        private void ReadConfig()
        {
            // Read branding config
            if (Branded)
            {
                string confPath = Path.Combine(BrandingFolder, "branding.json");
                if(File.Exists(confPath))
				{
                    try
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BrandConfig));
                        using (Stream stream = File.OpenRead(confPath))
                        {
                            Config = (BrandConfig)ser.ReadObject(stream);
                        }
                        // Returning here skips the fallback below. An exception, even partway
                        // through the read, leaves Config unassigned, so the fallback supplies the
                        // defaults.
                        return;
                    }
                    catch (Exception) { }
                }
            }
            // Reached when the program is unbranded, the file is missing, or the read failed.
            Config = new BrandConfig();
        }

        public bool TryGetBrandedFile(string fileName, out string filePath)
        {
            filePath = null;
            if (!Branded) return false;

            // Whenever the program is branded, filePath holds the combined path even if the method
            // returns false because the file is absent.
            filePath = Path.Combine(BrandingFolder, fileName);
            return File.Exists(filePath);
        }

    }
}
