/*
 * Builds the list of target-cell identification parameters for one channel by copying them from
 * that channel's entry in the loaded template settings. It also keeps the label to display.
 */
using WelviTix.Models;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using static WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.ViewModels
{
   public class ChartsViewModel_t : ViewModelBase_t
   {
      public ChartsViewModel_t(MainModel_t modelIn, int channelIndex, string channelLabel)
      {
         appModel = modelIn;
         ChannelLabel = channelLabel;

         Parameters = new ObservableCollection<TargetCellIdParameters_t>();

         foreach (TargetCellIdParameters_t parameter in TemplateManagerModel.templateSettings.ChannelInformation[channelIndex].TargetCellIdentificationParameters)
         {
            // A parameter is listed when it is the fluorescence one or when the channel is not
            // bright field. The channel name is lowercased before the comparison, so
            // BRIGHT_FIELD_NAME must be lowercase to ever match. Skipped parameters are switched
            // off on the template's own parameter object, not on a copy.
            if (parameter.FieldName == TargetCellParameterFieldName_t.Fluorescence ||
               TemplateManagerModel.templateSettings.ChannelInformation[channelIndex].ChannelName.ToLowerInvariant() != ChannelInformation_t.BRIGHT_FIELD_NAME)
            {
               Parameters.Add(parameter);
            }
            else
            {
               // Disable cell size for Bright Field channels as these have no real meaning.
               parameter.IsEnabled = false;
            }
         }
      }

      public ObservableCollection<TargetCellIdParameters_t> Parameters { get; set; }
      public string ChannelLabel { get; set; }

      public object FilteringFieldSelection { get; set; }

      public void ClearSelection()
      { }

   }
}
