/*
 * Holds a template's settings as fields that Newtonsoft.Json writes and reads: image information,
 * six channel entries, cell identification parameters, a file pattern and report settings. The
 * serialization callbacks call ValidateTemplate, so the same checks run when a template is saved
 * and when it is loaded.
 */
using WelviTix.CellIdentification;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using WelviTix.Resources.GlobalizationResources;

namespace WelviTix.Models
{
    public class Template_t
    {
        public string Title = GlobalizationResources.TemplateFile;

        [JsonProperty("ImageInformation")]
        public ImageInformation_t ImageInformation = new ImageInformation_t();

        [JsonProperty("ChannelInformation")]
        public ChannelInformation_t[] ChannelInformation = new ChannelInformation_t[]
        {
            new ChannelInformation_t(1),
            new ChannelInformation_t(2),
            new ChannelInformation_t(3),
            new ChannelInformation_t(4),
            new ChannelInformation_t(5),
            new ChannelInformation_t(6)
        };

        [JsonProperty("CellIdentificationParameters")]
        public CellIdentificationParameters_t CellIdentificationParameters = new CellIdentificationParameters_t();

        [JsonProperty("FilePattern")]
        public FilePattern_t Pattern = new FilePattern_t();

        public ReportSettings_t ReportSettings = new ReportSettings_t();

        public Template_t()
        {

        }

        /// <summary>
        /// Report settings and the file pattern are not checked here.
        /// </summary>
        public void ValidateTemplate()
        {
            ImageInformation.ValidateImageInfo();
            CellIdentificationParameters.ValidateCellIDParams();

            foreach (ChannelInformation_t ch in ChannelInformation)
                ch.ValidateChannelInfo();
        }

        public override string ToString()
        {
            // Serializing fires the OnSerializing callback, so ToString also runs validation
            // first.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        [OnSerializing]
        public void OnSerializing(StreamingContext context)
        {
            ValidateTemplate();
        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // Runs after fields are filled from JSON, so the checks see the loaded values rather
            // than the defaults.
            ValidateTemplate();
        }
    }
}
