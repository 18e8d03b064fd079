/*
 * Holds one process-wide set of user preferences and the known renderer and server lists, backed
 * by an XML file in a per-user local application data folder. The single instance comes from a
 * static field initializer. Its constructor fills in defaults, adds a built-in local player
 * renderer and then calls LoadSettings, so values found in the file override the defaults.
 * LoadSettings walks the XML element by element, filling scalar properties and adding device
 * entries. A missing file, or one that fails while being read, leads to SaveSettings writing the
 * current in-memory state back out. SaveSettings writes the same element and attribute names that
 * LoadSettings matches, so the two methods must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.Xml;
using MediaController.Common;

namespace MediaController.Utils
{
    /// <summary>
    /// Class holding user settings singleton
    /// </summary>
    public sealed class UserSettings
    {
        /// <summary>
        /// UDN of the local player
        /// </summary>
        public string LocalPlayerUDN
        {
            // Returns the same fixed string on every read. The constructor uses it as the
            // UniqueDeviceName of the built-in renderer entry, and LoadSettings compares renderer
            // names against it by ordinal equality, so changing it separates the built-in entry
            // from any saved entry under the old name.
            get
            {
                return "_Media_Element_As_Local_Player__";
            }
        }
        /// <summary>
        /// Slideshow Timeout in seconds
        /// </summary>
        public int SlideShowTimeout { get; set; }

        /// <summary>
        /// Starts as an empty list so the constructor can add the local player entry before
        /// LoadSettings appends entries read from the file.
        /// </summary>
        private List<DeviceConfig> _rendererConfigList = new List<DeviceConfig>();

        /// <summary>
        /// List of all renderers that are currently known
        /// </summary>
        public List<DeviceConfig> RendererConfigList
        {
            get { return _rendererConfigList; }
            // Replaces the list object itself. SaveSettings and LoadSettings work on whichever
            // list is assigned at the moment they run, not on the one created here.
            set { _rendererConfigList = value; }
        }

        /// <summary>
        /// Starts empty and is filled only from Server elements in the settings file or by callers.
        /// The constructor adds no built-in server.
        /// </summary>
        private List<DeviceConfig> _serverConfigList = new List<DeviceConfig>();
        /// <summary>
        /// List of all servers that are currently known
        /// </summary>
        public List<DeviceConfig> ServerConfigList
        {
            get { return _serverConfigList; }
            // As with the renderer list, assigning here swaps the list that later SaveSettings and
            // LoadSettings calls use.
            set { _serverConfigList = value; }
        }
        /// <summary>
        /// current log level
        /// </summary>
        public string LogLevel { get; set; }
        /// <summary>
        /// Time delay in seconds after which browsing is performed, so that not all devices need to be discovered.
        /// Default is 3 seconds, 0 means immediately.
        /// </summary>
        public int InitialAggregationDelay { get; set; }
        /// <summary>
        /// Days until the cached objects expour
        /// </summary>
        public int ExpirationDaysOfCache { get; set; }
        /// <summary>
        /// Enumerated object classes. Used for aggregated browsing. 
        /// </summary>
        public string ExcludingClassesFromAggregation { get; set; }
        /// <summary>
        /// The last selected renderer. This gets selected on program start
        /// </summary>
        public string LastSelectedRendererID { get; set; }
        /// <summary>
        /// Determines if the sharing options are shown in the GUI or not
        /// </summary>
        public bool ShowSharingOptions { get; set; }
        /// <summary>
        /// Determines if the local player is shown in the GUI or not
        /// </summary>
        public bool LocalPlayerOn { get; set; }

        /// <summary>
        /// Protocol info for local player. Externalizeds.
        /// </summary>
        public string LocalPlayerProtocolInfo { get; set; }

        /// <summary>
        /// Directory where settings and additional files are stored
        /// </summary>
        public string UserApplicationDirectory
        {
            // Recomputed on every read, and each read may touch the file system.
            // AppSettingsFileName goes through this getter, so every File.Exists check and every
            // save first makes sure the folder exists.
            get
            {
                // Combines the per-user local application data folder with a fixed two-level
                // relative subfolder. The backslash separator in the literal is left as written
                // and is not normalised by Path.Combine.
                string userAppSettingsDir = Path.Combine(
                    Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft\\MediaController");

                // The subfolders are created only in this branch. If the main folder already
                // exists but Cache or PlayHistory was deleted, this getter does not recreate them.
                if (!Directory.Exists(userAppSettingsDir))
                {
                    // CreateDirectory also creates any missing parent folders, so the two-level
                    // subpath needs no separate step for its parent.
                    Directory.CreateDirectory(userAppSettingsDir);
                    Directory.CreateDirectory(Path.Combine(userAppSettingsDir, "Cache"));
                    Directory.CreateDirectory(Path.Combine(userAppSettingsDir, "PlayHistory"));
                    
                }
                // The folder is returned only after the creation above has finished, so callers
                // can open files in it straight away.
                return userAppSettingsDir;
            }
        }
        /// <summary>
        /// App settings file name
        /// </summary>
        public string AppSettingsFileName
        {
            get
            {
                // Because this goes through UserApplicationDirectory, the folder exists before
                // XmlTextWriter tries to create the file inside it. Without that, the first save
                // would fail with a missing-directory error.
                return Path.Combine(UserApplicationDirectory, "MediaControllerSettings.xml");
            }
        }
        /// <summary>
        /// private constructor because this is a singleton class
        /// </summary>
        private UserSettings()
        {
            // Defaults are assigned before LoadSettings runs. Any element present in the file
            // overrides its default, and any element that is absent keeps it. For example, a file
            // holding only SlideShowTimeout 20 still leaves LogLevel as "ALL" and
            // ExpirationDaysOfCache as 30.
            SlideShowTimeout = 15;
            LogLevel = "ALL";
            ShowSharingOptions = true;
            LocalPlayerOn = true;
            InitialAggregationDelay = 3;
            ExpirationDaysOfCache = 30;
            // Semicolon-separated list with three entries. It is stored and saved as one string
            // and is never split in this class, so a value read from the file replaces the whole
            // list.
            ExcludingClassesFromAggregation = "container.person;container.genre;album.photoAlbum";
            // Comma-separated UPnP protocolInfo entries. Each entry has four colon-separated
            // fields: protocol, network, content format and additional info. Named DLNA.ORG_PN
            // profiles come first, then http-get wildcard entries per MIME type ending in "*",
            // then rtsp-rtp-udp entries. The whole string is saved and loaded as a single element,
            // so a file value replaces it entirely.
            LocalPlayerProtocolInfo = "http-get:*:audio/vnd.dlna.adts:DLNA.ORG_PN=AAC_ADTS,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVSPML_MP3,"
                + "http-get:*:audio/vnd.dlna.adts:DLNA.ORG_PN=AAC_ADTS_192,"
                + "http-get:*:audio/vnd.dlna.adts:DLNA.ORG_PN=AAC_ADTS_320,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=AAC_ISO,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVSPML_BASE,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=AAC_ISO,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVSPLL_BASE,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=AAC_ISO_192,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=AAC_ISO_192,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=AAC_ISO_320,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=AAC_ISO_320,"
                + "http-get:*:audio/vnd.dlna.adts:DLNA.ORG_PN=AAC_MULT5_ADTS,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=AAC_MULT5_ISO,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=AAC_MULT5_ISO,"
                + "http-get:*:video/3gpp:DLNA.ORG_PN=AVC_3GPP_BL_QCIF15_AAC,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVMED_PRO,"
                + "http-get:*:video/3gpp:DLNA.ORG_PN=AVC_3GPP_BL_QCIF15_HEAAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF15_AAC,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVMED_FULL,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF15_AAC_350,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF15_AAC_520,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF15_HEAAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF15_HEAAC_350,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF30_AAC_940,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF30_AAC_MULT5,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF30_HEAAC_L2,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_CIF30_MPEG1_L3,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L12_CIF15_HEAAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L12_CIF15_HEAACv2,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L12_CIF15_HEAACv2_350,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L1B_QCIF15_HEAAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L1B_QCIF15_HEAACv2,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L2_CIF30_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L31_HD_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L32_HD_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L3L_SD_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L3L_SD_HEAAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_BL_L3_SD_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_MP_SD_AAC_LC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_MP_SD_AAC_MULT5,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_MP_SD_HEAAC_L2,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_MP_SD_HEAAC_L4,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_MP_SD_MPEG1_L3,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF15_AAC,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVMED_BASE,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF15_AAC_540,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_BL_CIF15_AAC_540_ISO,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVHM_BASE,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF15_AAC_540_T,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_BL_CIF15_AAC_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF15_AAC_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_AAC_940,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_BL_CIF30_AAC_940_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_AAC_940_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_AAC_MULT5,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_BL_CIF30_AAC_MULT5_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_AAC_MULT5_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_AC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_BL_CIF30_AC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_AC3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_MPEG1_L3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_BL_CIF30_MPEG1_L3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_BL_CIF30_MPEG1_L3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_JP_AAC_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_HD_AAC_MULT5,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_MP_HD_AAC_MULT5_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_HD_AAC_MULT5_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_HD_AC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_MP_HD_AC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_HD_AC3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_HD_MPEG1_L3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_MP_HD_MPEG1_L3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_HD_MPEG1_L3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_SD_AAC_MULT5,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_MP_SD_AAC_MULT5_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_SD_AAC_MULT5_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_SD_AC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_MP_SD_AC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_SD_AC3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_SD_MPEG1_L3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=AVC_TS_MP_SD_MPEG1_L3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=AVC_TS_MP_SD_MPEG1_L3_T,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAACv2_L2,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAACv2_L2,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAACv2_L2_128,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAACv2_L2_128,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAACv2_L2_320,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAACv2_L2_320,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAACv2_L3,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAACv2_L3,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAACv2_L4,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAACv2_L4,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAACv2_MULT5,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAACv2_MULT5,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAAC_L2_ISO,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAAC_L2_ISO,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAAC_L2_ISO_128,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAAC_L2_ISO_128,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAAC_L2_ISO_320,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAAC_L2_ISO_320,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAAC_L3_ISO,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAAC_L3_ISO,"
                + "http-get:*:audio/mp4:DLNA.ORG_PN=HEAAC_MULT5_ISO,"
                + "http-get:*:audio/3gpp:DLNA.ORG_PN=HEAAC_MULT5_ISO,"
                + "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_LRG,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVHIGH_PRO,"
                + "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_LRG_ICO,"
                + "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_MED,"
                + "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_SM,"
                + "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_SM_ICO,"
                + "http-get:*:image/jpeg:DLNA.ORG_PN=JPEG_TN,"
                + "http-get:*:audio/L16:DLNA.ORG_PN=LPCM,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMVHIGH_FULL,"
                + "http-get:*:audio/L16:DLNA.ORG_PN=LPCM_low,"
                + "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVSPML_MP3,"
                + "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3X,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG1,"
                + "http-get:*:video/3gpp:DLNA.ORG_PN=MPEG4_P2_3GPP_SP_L0B_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_ASP_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_ASP_HEAAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_ASP_HEAAC_MULT5,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_SP_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_SP_HEAAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_SP_L2_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_SP_VGA_AAC,"
                + "http-get:*:video/mp4:DLNA.ORG_PN=MPEG4_P2_MP4_SP_VGA_HEAAC,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG4_P2_TS_SP_AC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG4_P2_TS_SP_AC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG4_P2_TS_SP_AC3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG4_P2_TS_SP_MPEG1_L3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG4_P2_TS_SP_MPEG1_L3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG4_P2_TS_SP_MPEG1_L3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG4_P2_TS_SP_MPEG2_L2,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG4_P2_TS_SP_MPEG2_L2_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG4_P2_TS_SP_MPEG2_L2_T,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC_XAC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_PAL,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_PAL_XAC3,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_KO,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_HD_KO_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_KO_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_KO_XAC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_HD_KO_XAC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_KO_XAC3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_NA,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_HD_NA_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_NA_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_NA_XAC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_HD_NA_XAC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_HD_NA_XAC3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_JP_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_MP_LL_AAC,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_MP_LL_AAC_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_MP_LL_AAC_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_EU,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_SD_EU_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_EU_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_KO,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_SD_KO_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_KO_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_KO_XAC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_SD_KO_XAC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_KO_XAC3_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_NA,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_SD_NA_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_NA_T,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_NA_XAC3,"
                + "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_TS_SD_NA_XAC3_ISO,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:DLNA.ORG_PN=MPEG_TS_SD_NA_XAC3_T,"
                + "http-get:*:image/png:DLNA.ORG_PN=PNG_LRG,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVSPML_BASE,"
                + "http-get:*:image/png:DLNA.ORG_PN=PNG_LRG_ICO,"
                + "http-get:*:image/png:DLNA.ORG_PN=PNG_TN,"
                + "http-get:*:video/x-ms-asf:DLNA.ORG_PN=VC1_ASF_AP_L1_WMA,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVSPLL_BASE,"
                + "http-get:*:video/x-ms-asf:DLNA.ORG_PN=VC1_ASF_AP_L2_WMA,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMABASE,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVMED_PRO,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMAFULL,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMALSL,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMALSL_MULT5,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMAPRO,"
                + "http-get:*:video/x-ms-asf:DLNA.ORG_PN=WMDRM_VC1_ASF_AP_L1_WMA,"
                + "http-get:*:video/x-ms-asf:DLNA.ORG_PN=WMDRM_VC1_ASF_AP_L2_WMA,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMDRM_WMABASE,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMDRM_WMAFULL,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMDRM_WMALSL,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMDRM_WMALSL_MULT5,"
                + "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMDRM_WMAPRO,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVHIGH_FULL,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVMED_FULL,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVHIGH_PRO,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVHM_BASE,"
                + "http-get:*:video/x-ms-wmv:DLNA.ORG_PN=WMDRM_WMVMED_BASE,"
                + "http-get:*:video/x-ms-wmv:*,"
                + "http-get:*:audio/x-ms-wma:*,"
                + "http-get:*:video/x-ms-asf:*,"
                + "http-get:*:image/png:*,"
                + "http-get:*:audio/mpeg:*,"
                + "http-get:*:audio/L16:*,"
                + "http-get:*:image/jpeg:*,"
                + "http-get:*:video/mpeg:*,"
                + "http-get:*:video/vnd.dlna.mpeg-tts:*,"
                + "http-get:*:video/mp4:*,"
                + "http-get:*:video/3gpp:*,"
                + "http-get:*:audio/3gpp:*,"
                + "http-get:*:audio/mp4:*,"
                + "http-get:*:audio/vnd.dlna.adts:*,"
                + "http-get:*:application/vnd.ms-search:*,"
                + "http-get:*:application/vnd.ms-wpl:*,"
                + "http-get:*:application/x-ms-wmd:*,"
                + "http-get:*:application/x-ms-wmz:*,"
                + "http-get:*:application/x-shockwave-flash:*,"
                + "http-get:*:audio/3gpp2:*,"
                + "http-get:*:audio/aiff:*,"
                + "http-get:*:audio/basic:*,"
                + "http-get:*:audio/l8:*,"
                + "http-get:*:audio/mid:*,"
                + "http-get:*:audio/wav:*,"
                + "http-get:*:audio/x-mpegurl:*,"
                + "http-get:*:audio/x-ms-wax:*,"
                + "http-get:*:image/bmp:*,"
                + "http-get:*:image/gif:*,"
                + "http-get:*:image/vnd.ms-photo:*,"
                + "http-get:*:video/3gpp2:*,"
                + "http-get:*:video/avi:*,"
                + "http-get:*:video/quicktime:*,"
                + "http-get:*:video/x-ms-wm:*,"
                + "http-get:*:video/x-ms-wmx:*,"
                + "http-get:*:video/x-ms-wvx:*,"
                + "http-get:*:video/x-msvideo:*,"
                + "rtsp-rtp-udp:*:audio/L16:*,"
                + "rtsp-rtp-udp:*:audio/L8:*,"
                + "rtsp-rtp-udp:*:audio/mpeg:*,"
                + "rtsp-rtp-udp:*:audio/x-ms-wma:*,"
                + "rtsp-rtp-udp:*:video/x-ms-wmv:*,"
                + "rtsp-rtp-udp:*:audio/x-asf-pf:*";

            // Starts empty and is only replaced if the file carries a LastSelectedRendererID
            // element.
            LastSelectedRendererID = string.Empty;

            // Added before loading so the local player is present even on first run, and so a
            // saved Renderer element with the same UniqueDeviceName replaces it in LoadSettings.
            // The file's DisplayName, Type and IsMarked then win over the values set here.
            RendererConfigList.Add(new DeviceConfig
            {
                UniqueDeviceName = LocalPlayerUDN,
                DisplayName = ResourceDictionaryUtil.Resources["LocalPlayerNameText"],
                IsMarked = false,
                Type = RendererType.LOCAL.ToString()
            });


            // Runs last so every default and the built-in renderer are already in place. It also
            // performs file I/O while the static instance is being created: it reads the file, or
            // writes it when the file is missing or fails to read.
            LoadSettings();
        }
        /// <summary>
        /// This method loads the settings out of the settings file
        /// </summary>
        public void LoadSettings()
        {
            //Load settings out of xml file
            if (File.Exists(AppSettingsFileName))
            {
                // The using block ends before the catch runs, so the reader's file handle is
                // already released when the catch copies the file and SaveSettings overwrites it.
                try
                {
                    // XmlTextReader opens the file by path. Disposing it through using closes the
                    // file even when an exception leaves the loop early.
                    using (XmlReader reader = new XmlTextReader(AppSettingsFileName))
                    {
                        // Visits every node in document order: the Settings root, the DeviceConfig
                        // and ServerConfig wrappers, whitespace and text. Only element nodes are
                        // acted on below.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                // Matches element names exactly, case-sensitive. The root, the
                                // wrapper elements and any unknown names match no case and are
                                // passed over, so extra elements in the file are ignored rather
                                // than rejected.
                                switch (reader.Name)
                                {
                                    case "LogLevel":
                                        // ReadElementString returns the text content of a simple
                                        // element and moves the reader past its end tag. An
                                        // element with child elements makes it throw, which sends
                                        // control to the catch branch.
                                        LogLevel = reader.ReadElementString();
                                        break;
                                    case "SlideShowTimeout":
                                        // Convert.ToInt32 throws on non-numeric text or on values
                                        // outside the int range, and that leads to the
                                        // backup-and-rewrite path. For example, "20" stores 20,
                                        // while "abc" or "3000000000" ends the load in the catch.
                                        SlideShowTimeout = Convert.ToInt32(reader.ReadElementString());
                                        break;
                                    case "ShowSharingOptions":
                                        bool showSharingOptions;
                                        // Unlike the integer settings, an unparseable value here
                                        // neither throws nor changes anything. "True" or "false"
                                        // in any letter case is accepted. "yes" leaves the current
                                        // value, true by default, in place.
                                        if (bool.TryParse(reader.ReadElementString(), out showSharingOptions))
                                        {
                                            ShowSharingOptions = showSharingOptions;
                                        }
                                        break;
                                    case "LocalPlayerOn":
                                        bool localPlayerOn;
                                        // Same tolerant parsing as ShowSharingOptions. The
                                        // "True"/"False" text that SaveSettings writes always
                                        // parses back here.
                                        if (bool.TryParse(reader.ReadElementString(), out localPlayerOn))
                                        {
                                            LocalPlayerOn = localPlayerOn;
                                        }
                                        break;
                                    case "InitialAggregationDelay":
                                        // No range check is applied. Zero or a negative number is
                                        // stored exactly as read, and only non-integer text
                                        // triggers the catch branch.
                                        InitialAggregationDelay = Convert.ToInt32(reader.ReadElementString());
                                        break;
                                    case "ExpirationDaysOfCache":
                                        // Stored as read, with no range check. A non-integer value
                                        // ends the load in the catch branch and the default of 30
                                        // stays for the rewrite.
                                        ExpirationDaysOfCache = Convert.ToInt32(reader.ReadElementString());
                                        break;
                                    case "ExcludingClassesFromAggregation":
                                        // Replaces the whole default string with the file text,
                                        // including an empty value if the element is empty.
                                        ExcludingClassesFromAggregation = reader.ReadElementString();
                                        break;
                                    case "LastSelectedRendererID":
                                        // Taken as stored text, with no check that a renderer with
                                        // this ID exists in RendererConfigList.
                                        LastSelectedRendererID = reader.ReadElementString();
                                        break;
                                    case "LocalPlayerProtocolInfo":
                                        // A saved value replaces the entire built-in protocol
                                        // list, not just single entries.
                                        LocalPlayerProtocolInfo = reader.ReadElementString();
                                        break;
                                    case "Renderer":
                                        // Attributes are read from the element's start tag.
                                        // GetAttribute gives null for a missing attribute, and
                                        // Convert.ToBoolean turns a null string into false. Text
                                        // other than true or false, such as "yes", throws and
                                        // leads to the catch branch.
                                        var dc = new DeviceConfig();
                                        dc.UniqueDeviceName = reader.GetAttribute("UniqueDeviceName");
                                        dc.DisplayName = reader.GetAttribute("DisplayName");
                                        dc.Type = reader.GetAttribute("Type");
                                        dc.IsMarked = Convert.ToBoolean(reader.GetAttribute("IsMarked"));
                                        // string.Equals here is ordinal and case-sensitive, so
                                        // names differing only in letter case count as different
                                        // renderers.
                                        if ((RendererConfigList.FirstOrDefault(r => r.UniqueDeviceName.Equals(dc.UniqueDeviceName)) != null))
                                        {
                                            // RemoveAll drops every entry with the same name
                                            // before the new one is added. A renderer listed twice
                                            // in the file therefore ends up once, holding the
                                            // later element's values. The replaced local player
                                            // entry moves to the end of the list.
                                            RendererConfigList.RemoveAll(r => r.UniqueDeviceName.Equals(dc.UniqueDeviceName));
                                        }                               
                                        RendererConfigList.Add(dc);                   
                                        break;
                                    case "Server":
                                        // Server entries are appended as read, with no check for
                                        // an existing entry of the same name. Calling LoadSettings
                                        // again on the same instance adds them a second time,
                                        // while renderers are replaced.
                                        ServerConfigList.Add(new DeviceConfig
                                        {
                                            UniqueDeviceName = reader.GetAttribute("UniqueDeviceName"),
                                            DisplayName = reader.GetAttribute("DisplayName"),
                                            Type = reader.GetAttribute("Type"),
                                            IsMarked = Convert.ToBoolean(reader.GetAttribute("IsMarked")),
                                        });
                                        break;
                                }
                            }
                        }
                        reader.Close();
                    }
                }
                catch (Exception)
                {
                    // Any failure while reading, such as malformed XML or a number that does not
                    // parse, overwrites the file with the current in-memory state. That state
                    // holds the values and list entries read before the failure and the defaults
                    // for the rest; the unreadable file is kept beside it with ".bak" added, so
                    // the entries after the failure are not lost.
                    File.Copy(AppSettingsFileName, AppSettingsFileName + ".bak", true);
                    SaveSettings();
                }
            }
            else
            {
                // On first run the file does not exist, so the defaults and the local player entry
                // are written out and later runs read them back.
                SaveSettings();
            }
        }
        /// <summary>
        /// This Method saves the settings to application settings file
        /// </summary>
        public void SaveSettings()
        {
            // Declared outside the try so the finally can tell whether the writer was ever created
            // before closing it.
            XmlTextWriter writer = null;
            try
            {
                // Opens a new XmlTextWriter.
                writer = new XmlTextWriter(AppSettingsFileName, new UTF8Encoding());
                // Set the formatting property to Indented
                // so the output is more readable (on separate lines with indentations)
                writer.Formatting = Formatting.Indented;
                // Writes the beginning of the root element
                writer.WriteStartElement("Settings");
                // Each scalar element name must equal its case label in LoadSettings. Renaming one
                // side silently drops that setting on the next load, and the default is used
                // instead.
                writer.WriteElementString("SlideShowTimeout", SlideShowTimeout.ToString());
                // bool.ToString gives "True" or "False", which bool.TryParse in LoadSettings reads
                // back unchanged.
                writer.WriteElementString("ShowSharingOptions", ShowSharingOptions.ToString());
                writer.WriteElementString("LocalPlayerOn", LocalPlayerOn.ToString());
                writer.WriteElementString("LogLevel", LogLevel.ToString());
                writer.WriteElementString("InitialAggregationDelay", InitialAggregationDelay.ToString());
                writer.WriteElementString("ExpirationDaysOfCache", ExpirationDaysOfCache.ToString());
                writer.WriteElementString("ExcludingClassesFromAggregation", ExcludingClassesFromAggregation.ToString());
                writer.WriteElementString("LastSelectedRendererID", LastSelectedRendererID);
                writer.WriteElementString("LocalPlayerProtocolInfo", LocalPlayerProtocolInfo);
                // The DeviceConfig wrapper is not matched by LoadSettings, which reacts only to
                // the Renderer children inside it.
                writer.WriteStartElement("DeviceConfig");
                // Renderers are written in list order, including the built-in local player entry,
                // so that entry's DisplayName and IsMarked survive a restart.
                foreach (var dc in RendererConfigList)
                {
                    writer.WriteStartElement("Renderer");
                    writer.WriteAttributeString("UniqueDeviceName", dc.UniqueDeviceName);
                    writer.WriteAttributeString("DisplayName", dc.DisplayName);
                    writer.WriteAttributeString("Type", dc.Type);
                    // Written as "True" or "False". On load, Convert.ToBoolean reads it back, and
                    // a missing attribute becomes false.
                    writer.WriteAttributeString("IsMarked", dc.IsMarked.ToString());
                    writer.WriteEndElement();
                }
                // Closes DeviceConfig. The same pattern follows for ServerConfig, whose Server
                // children are the only part LoadSettings reads.
                writer.WriteEndElement();
                writer.WriteStartElement("ServerConfig");
                // Servers are written in list order. Any duplicates appended by repeated loads are
                // written out as separate Server elements.
                foreach (var dc in ServerConfigList)
                {
                    writer.WriteStartElement("Server");
                    writer.WriteAttributeString("UniqueDeviceName", dc.UniqueDeviceName);
                    writer.WriteAttributeString("DisplayName", dc.DisplayName);
                    writer.WriteAttributeString("Type", dc.Type);
                    writer.WriteAttributeString("IsMarked", dc.IsMarked.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                // Closes the Settings root, so the document is complete before the writer is
                // closed.
                writer.WriteEndElement();
            }
            finally
            {
                // Close runs whether or not writing failed, which releases the file handle. Any
                // exception still propagates to the caller, including LoadSettings and the
                // constructor.
                if (null != writer)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// instance of this class because it's a singleton class
        /// </summary>
        private static UserSettings instance = new UserSettings();
        /// <summary>
        /// singleton instance of this class
        /// </summary>
        public static UserSettings Instance
        {
            // The instance is built by a static field initializer before first use, and its
            // constructor reads or writes the settings file. An exception thrown there surfaces as
            // a TypeInitializationException on access, and every later access to the type throws
            // again.
            get { return instance; }
        }
    }
}
