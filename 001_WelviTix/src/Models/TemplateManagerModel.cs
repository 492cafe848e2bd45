using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace WelviTix.Models
{
    public class CellIdentificationParameters_t
    {
        [JsonProperty("PrimaryChannelIndex")]
        public ushort PrimaryChannelIndex = 1;
        [JsonProperty("SizeMicronsMin")]
        public double SizeMicronsMin = 5;
        [JsonProperty("SizeMicronsMax")]
        public double SizeMicronsMax = 50;
        [JsonProperty("AspectRatioMin")]
        public double AspectRatioMin = 1;
        [JsonProperty("AspectRatioMax")]
        public double AspectRatioMax = 20;
        [JsonProperty("FluorescenceMin")]
        public double FluorescenceMin = 0;
        [JsonProperty("FluorescenceMax")]
        public double FluorescenceMax = ushort.MaxValue;

        /// <summary>
        /// Validate all cell ID parameters. If any values are bad
        /// then throw an exception.
        /// </summary>
        internal void ValidateCellIDParams()
        {
            if (SizeMicronsMin <= 0)
                throw new LoggingException_t(GlobalizationResources.MinObjectSizeIsInvalid, LogCode.ErrTemplateParsing);

            // Equal minimum and maximum are allowed, so a single exact size such as 10 to 10
            // passes.
            if (SizeMicronsMax < SizeMicronsMin)
                throw new LoggingException_t(GlobalizationResources.MaxObjectSizeIsLess, LogCode.ErrTemplateParsing);

            if (AspectRatioMin <= 0)
                throw new LoggingException_t(GlobalizationResources.MinAspectRatioIsInvalid, LogCode.ErrTemplateParsing);

            if (AspectRatioMax < AspectRatioMin)
                throw new LoggingException_t(GlobalizationResources.MaxAspectRatioIsLess, LogCode.ErrTemplateParsing);


            // Fluorescence may start at 0, unlike size and aspect ratio, whose minimum must be
            // strictly positive.
            if (FluorescenceMin < 0)
                throw new LoggingException_t(GlobalizationResources.MinFluorescenceIsInvalid, LogCode.ErrTemplateParsing);

            if (FluorescenceMax < FluorescenceMin)
                throw new LoggingException_t(GlobalizationResources.MaxFluorescenceIsLess, LogCode.ErrTemplateParsing);
        }
    }

    public class TargetCellIdParameters_t
    {
        private bool isEnabled = true;
        private TargetCellParameterFieldName_t fieldName;
        private string minValue = "";
        private string maxValue = "";

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    MainModel_t.ThrowTemplateChanged();
                }
            }
        }

        public TargetCellParameterFieldName_t FieldName
        {
            get => fieldName;
            set {
                // Compared before assigning, because DisplayName must be refreshed on every set,
                // but the template-changed event should only fire when the field actually differs.
                bool thisSetterCausesTemplateChange = fieldName != value;

                fieldName = value;

                switch (fieldName)
                {
                    case TargetCellParameterFieldName_t.Area:
                        DisplayName = GlobalizationResources.Area;
                        break;
                    case TargetCellParameterFieldName_t.Perimeter:
                        DisplayName = GlobalizationResources.Perimeter;
                        break;
                    case TargetCellParameterFieldName_t.AspectRatio:
                        DisplayName = GlobalizationResources.AspectRatio;
                        break;
                    case TargetCellParameterFieldName_t.Fluorescence:
                        DisplayName = GlobalizationResources.Fluorescence;
                        break;
                    case TargetCellParameterFieldName_t.Diameter:
                        DisplayName = GlobalizationResources.Diameter;
                        break;
                    // Any enum value not listed, including one cast from a number, shows the
                    // Invalid text instead of throwing.
                    default:
                        DisplayName = GlobalizationResources.Invalid;
                        break;
                }

                if (thisSetterCausesTemplateChange)
                    MainModel_t.ThrowTemplateChanged();
            }
        }

        [JsonIgnore]
        public string DisplayName { get; private set; }

        public string MinValue
        {
            get => minValue;
            set
            {
                // Null and "" are both stored as "", so the getter never returns null and a blank
                // limit means no limit is set.
                if (string.IsNullOrEmpty(value))
                {
                    if (minValue != string.Empty)
                    {
                        minValue = string.Empty;
                        MainModel_t.ThrowTemplateChanged();
                    }
                }
                else if (double.TryParse(value, out double _))
                {
                    if (minValue != value)
                    {
                        minValue = value;
                        MainModel_t.ThrowTemplateChanged();
                    }
                }
            }
        }

        public string MaxValue
        {
            get => maxValue;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (maxValue != string.Empty)
                    {
                        maxValue = string.Empty;
                        MainModel_t.ThrowTemplateChanged();
                    }
                }
                else if (double.TryParse(value, out double _))
                {
                    if (maxValue != value)
                    {
                        maxValue = value;
                        MainModel_t.ThrowTemplateChanged();
                    }
                }
            }
        }

        public TargetCellIdParameters_t(TargetCellParameterFieldName_t field) { FieldName = field; }

        /// <summary>
        /// Validate all target cell ID parameters. If any values are bad
        /// then throw an exception.
        /// </summary>
        internal void ValidateTargetCellIdParameters()
        {
            // The setters already reject text that does not parse, but this check still covers
            // values that reach the fields some other way, and it uses the same culture-dependent
            // double.TryParse.
            if (!string.IsNullOrEmpty(MinValue) && !double.TryParse(MinValue, out double _))
                throw new LoggingException_t(GlobalizationResources.TargetCellParameterNotParsableStart + FieldName.ToString() + GlobalizationResources.TargetCellParameterNotParsableMinEnd, LogCode.ErrTemplateParsing);

            if (!string.IsNullOrEmpty(MaxValue) && !double.TryParse(MaxValue, out double _))
                throw new LoggingException_t(GlobalizationResources.TargetCellParameterNotParsableStart + FieldName.ToString() + GlobalizationResources.TargetCellParameterNotParsableMaxEnd, LogCode.ErrTemplateParsing);
        }
    }

    /// <summary>
    /// Parameters used by the algorithm that normally should not be user modified
    /// </summary>
    public class Algorithm_t
    {
        /// <summary>
        /// A bool that enables/disables the analysis we do to look for holes
        /// </summary>
        public bool AlgorithmHoles = true;

        /// <summary>
        /// A bool that enables/disables the analysis we do to look for clumps
        /// </summary>
        public bool AlgorithmClumps = true;

        /// <summary>
        /// This string stores the file path of an alternate version of script.json used for debugging
        /// </summary>
        public string CompareFile = "";

        /// <summary>
        /// This string stores the file name of an alternate version of script.json used for debugging.
        /// Only the file name is stored, not the full path.
        /// </summary>
        public string CompareName = "";

        /// <summary>
        /// This float stores the number of standard deviations to look above the mean to classify an
        /// object as being a holes. This value is affected by which distribution curve we choose to use
        /// (i.e. normal distribution, log-normal, etc).
        /// </summary>
        public double ThresholdNumStdev = 2;

        /// <summary>
        /// A floating point ratio for which models will be smoothed by one Gaussian filter
        /// </summary>
        public double ThresholdSmoothing = 0.6744;

        /// <summary>
        /// Percentile [0-1] of distribution that should be excluded as "outliers" from the low end of the curve
        /// </summary>
        public double ThresholdOutlierLow = 0.05;

        /// <summary>
        /// Percentile [0-1] of distribution that should be excluded as "outliers" from the high end of the curve
        /// </summary>
        public double ThresholdOutlierHigh = 0.05;

        /// <summary>
        /// Minimum analysis threshold for any channel
        /// </summary>
        public double ThresholdLow = 0.13;

        /// <summary>
        /// Maximum analysis threshold for any channel
        /// </summary>
        public double ThresholdHigh = 1;

        /// <summary>
        /// Declumping percentage, [0-1]
        /// </summary>
        public double DeclumpSmoothing = 0.25;

        /// <summary>
        /// A floating point representation of how much needs to be found in a secondary channel in order for an
        /// object to be considered multi-channel.
        /// </summary>
        public double SecondaryMinOverlap = 0.1;

        /// <summary>
        /// Private constructor, we don't want this class to be constructable as a normal class object.
        /// </summary>
        private Algorithm_t()
        {
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, new StringEnumConverter());
        }


        /// <summary>
        /// Returns false when the platform cannot open the path; the stream is only opened to test
        /// it and is disposed at once.
        /// </summary>
        public static bool CheckHiddenSettingsFile(string filePath)
        {
            using (Stream templateFile = App.PlatformInterface.OpenFile(filePath, false))
            {
                return templateFile != null;
            }
        }


        public static void ReadHiddenSettingsFile(string filePath)
        {
            Algorithm_t tempSettings;
            string jsonText;
            using (Stream templateFile = App.PlatformInterface.OpenFile(filePath, false))
            {
                if (templateFile == null)
                    return;

                StreamReader reader = new StreamReader(templateFile);
                jsonText = reader.ReadToEnd();
            }

            // Replace makes the serializer assign fresh values instead of merging into collections
            // the constructor already filled, so a file's lists do not end up appended to the
            // defaults.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };


            try
            {
                // The [OnDeserialized] validator runs inside this call, so an out-of-range value
                // throws here and the catch keeps the previous Settings; a partly invalid file is
                // ignored as a whole rather than applied field by field. An empty file or a JSON
                // null gives null, which also keeps the previous Settings.
                tempSettings = JsonConvert.DeserializeObject<Algorithm_t>(jsonText, settings);

                if (tempSettings != null)
                    Settings = tempSettings;
            }
            catch (Exception)
            {
                // Do nothing, we can run without custom algorithm settings
            }
        }

        /// <summary>
        /// Ensure the settings we have parsed are actually valid.
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        public void ValidateAlgorithmSettings(StreamingContext context)
        {
            if (ThresholdOutlierLow < 0 || ThresholdOutlierLow > 1)
                throw new LoggingException_t(GlobalizationResources.ThresholdLowEndOutlier, LogCode.ErrTemplateParsing);
            
            if (ThresholdOutlierHigh < 0 || ThresholdOutlierHigh > 1)
                throw new LoggingException_t(GlobalizationResources.ThresholdHighEndOutlier, LogCode.ErrTemplateParsing);

            if (ThresholdLow < 0 || ThresholdLow > 1)
                throw new LoggingException_t(GlobalizationResources.MinThreshold, LogCode.ErrTemplateParsing);

            // ThresholdHigh must lie in [0, 1] and be no smaller than ThresholdLow; with the
            // defaults, 0.13 <= 1 passes.
            if (ThresholdHigh < 0 || ThresholdHigh > 1 || ThresholdHigh < ThresholdLow)
                throw new LoggingException_t(GlobalizationResources.MaxThresholdValueMustBeBetween, LogCode.ErrTemplateParsing);

            // Only the lower bound is checked, so any positive smoothing ratio is accepted, 0 and
            // negatives are not.
            if (ThresholdSmoothing <= 0)
                throw new LoggingException_t(GlobalizationResources.ThresholdGaussian, LogCode.ErrTemplateParsing);

            if (DeclumpSmoothing < 0 || DeclumpSmoothing > 1)
                throw new LoggingException_t(GlobalizationResources.Declumping, LogCode.ErrTemplateParsing);

            // The upper bound is exclusive here, unlike the other fractions: 1 is rejected, 0.999
            // is accepted.
            if (SecondaryMinOverlap < 0 || SecondaryMinOverlap >= 1)
                throw new LoggingException_t(GlobalizationResources.SecondaryObject, LogCode.ErrTemplateParsing);
        }

        /// <summary>
        /// Holds the defaults until ReadHiddenSettingsFile succeeds; that method replaces the whole
        /// object, never single fields.
        /// </summary>
        public static Algorithm_t Settings = new Algorithm_t();
    }

    public class ReportSettings_t
    {
        public string CompanyName { get; set; } = "";

        public string ReportTitle { get; set; } = "";

        public string WebsiteOrAddress { get; set; } = "";

        public bool IncludePageNumber { get; set; } = true;

        public bool IncludeLogo { get; set; } = true;

        public string ReportLogoPath { get; set; }

        public string ReportOutputLocation { get; set; }
        public int AnalysisChannel { get; set; }
    }

    /// <summary>
    /// The template settings object (of our data model) is read and edited by many different classes in many different categories.
    /// As such it makes more sense to think of it as the data model that can be read and edited by anyone, and monitored for
    /// changes by the entire program. Thus, the following object, TemplateManagerModel, is properly thought of as a static data 
    /// member of a model class that simply does not exist.
    /// </summary>
    public static class TemplateManagerModel
    {

        public static Template_t templateSettings = new Template_t();
        /// <summary>
        /// Names longer than 17 characters are cut to 17 plus "...", and "*" is appended while
        /// there are unsaved changes; a 20-character name becomes 17 characters + "..." + "*".
        /// </summary>
        public static string TemplateFileName { get => 
                (FileName.Length > UIConstants.MAX_DISPLAY_LENGTH ? FileName.Substring(0, UIConstants.MAX_DISPLAY_LENGTH) + "..." : FileName) +
                (UnsavedChanges ? "*" : ""); }

        public static string FileName { get; set; } = GlobalizationResources.DefaultTemplateFileName;
        public static string FileLocation = ".";

        public static bool UnsavedChanges { get; set; } = false;

        public static string GetTemplateFileContent()
        {
            return JsonConvert.SerializeObject(templateSettings, Formatting.Indented, new StringEnumConverter());
        }

        public static void ReadTemplateFile(string filePath)
        {
            string jsonText;
            using (Stream templateFile = App.PlatformInterface.OpenFile(filePath, false))
            {
                if (templateFile == null)
                {
                    Logger.AddError(GlobalizationResources.TheTemplateFilePath1 + filePath + GlobalizationResources.TheTemplateFilePath2, LogCode.ErrAccessFile);
                    return;
                }

                StreamReader reader = new StreamReader(templateFile);
                jsonText = reader.ReadToEnd();
            }

            ParseTemplateFile(jsonText, filePath);
        }

        public static void ParseTemplateFile(string jsonText, string filePath = "(from linked Results file)")
        {
            Template_t tempSettings;
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            try
            {
                // Deserialization is done into a local first, so templateSettings is only replaced
                // once parsing and any [OnDeserialized] validation have both succeeded; on failure
                // the loaded template stays as it was.
                // An empty file or a JSON null gives no template, which is an error as well.
                tempSettings = JsonConvert.DeserializeObject<Template_t>(jsonText, settings)
                               ?? throw new JsonSerializationException("The file holds no template.");

                templateSettings = tempSettings;
            }
            // Json.NET passes on what the [OnDeserialized] validation throws inside a
            // TargetInvocationException.
            catch (Exception wrapped) when (wrapped.InnerException is LoggingException_t lEx)
            {
                lEx.AddExceptionToLog();

                // Display error that the selected file is corrupt and cannot be parsed
                _ = Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
                    GlobalizationResources.Error,
                    GlobalizationResources.TheTemplateFilePath1 + filePath + GlobalizationResources.TheTemplateFilePath2 + "\n" + lEx.Message,
                    GlobalizationResources.OK);

                return;
            }
            catch (Exception ex)
            {
                Logger.AddError(GlobalizationResources.TheTemplateFilePath1 + filePath + GlobalizationResources.TheTemplateFilePath2, LogCode.ErrAccessFile, ex.ToString());

                // Display error that the selected file is corrupt and cannot be parsed
                _ = Xamarin.Forms.Application.Current.MainPage.DisplayAlert(
                    GlobalizationResources.Error,
                    GlobalizationResources.TheTemplateFilePath1 + filePath + GlobalizationResources.TheTemplateFilePath2 + "\n" + ex.Message,
                    GlobalizationResources.OK);

                return;
            }

            // File has been parsed successfully, update state of other members
            Logger.AddLog("Template file loaded.");

            // The default filePath argument starts with "(", which marks a template that came from
            // a Results file instead of a file on disk; its name then comes from the Title, or the
            // resource default when the Title is empty.
            if (filePath.StartsWith("("))
            {
                FileName = String.IsNullOrEmpty(templateSettings.Title) ? GlobalizationResources.TemplateFile : templateSettings.Title;
                FileLocation = ".";
            }
            else
            {
                FileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                FileLocation = filePath;
            }

            // Cleared last, after FileName and FileLocation are set, so a freshly loaded template
            // is never shown with the unsaved "*" marker.
            UnsavedChanges = false;
        }

        public static async Task SaveTemplateFilePickerAsync()
        {
            string filePath = await App.PlatformInterface.FileSavePickerAsync(FileName, FileType_t.TemplateFile);

            if (string.IsNullOrEmpty(filePath))
                return; // User closed dialog

            // CreateFile returning false is reported as the file already being open, and nothing
            // is written.
            bool canOpen = App.PlatformInterface.CreateFile(filePath);

            if (!canOpen)
            {
                Logger.AddError(GlobalizationResources.FileIsAlreadyOpen, LogCode.ErrInvalidFile);

                await Application.Current.MainPage.DisplayAlert(
                    GlobalizationResources.SaveError,
                    GlobalizationResources.FileIsAlreadyOpen,
                    GlobalizationResources.OK);
                return;
            }
            
            // The Title is set from the chosen file name before serializing, so the saved JSON
            // carries the name it was saved under.
            templateSettings.Title = System.IO.Path.GetFileNameWithoutExtension(filePath);
            
            using (Stream templateFile = App.PlatformInterface.OpenFile(filePath, true))
            {
                using (StreamWriter templateWriter = new StreamWriter(templateFile))
                {
                    templateWriter.Write(GetTemplateFileContent());
                    templateWriter.Flush();
                }
            }
            
            Logger.AddLog("Template file saved.");

            UnsavedChanges = false;

            // Compared before FileLocation is overwritten; results are only invalidated when the
            // template moves to a different path, not on a re-save to the same file.
            if (FileLocation != filePath)
            {
                FileLocation = filePath;

                // Changing the file path forces the whole analysis to redo
                MainModel_t.ThrowResultsChanged();
            }

            FileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
        }

        public static string[] GetEnabledChannelNames()
        {
            var toReturn = new List<string>();

            // Channel labels are 1-based, so index 0 appears as the abbreviation followed by 1,
            // with the channel name in brackets when it has one.
            for(int i = 0; i < templateSettings.ChannelInformation.Length; i++)
            {
                if (!templateSettings.ChannelInformation[i].ChannelEnabled)
                    continue;

                var thisChannel = GlobalizationResources.ChannelAbrev + (i + 1).ToString();
                thisChannel += !string.IsNullOrEmpty(templateSettings.ChannelInformation[i].ChannelName) ? " [" + templateSettings.ChannelInformation[i].ChannelName + "]" : "";

                toReturn.Add(thisChannel);
            }

            // Never returns an empty array; with every channel switched off the single entry is
            // the "no channels enabled" text.
            if (toReturn.Count == 0)
                toReturn.Add(GlobalizationResources.NoChannelsEnabled);


            return toReturn.ToArray();
        }
    }
}
