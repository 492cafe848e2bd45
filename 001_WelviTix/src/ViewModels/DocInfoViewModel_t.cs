/*
 * Backs the document information form. User name, sample ID, slide ID and date are read and
 * written directly on the shared results record, and the template name comes from the template
 * manager. Each edit of the three ID fields revalidates all of them, recolors their borders,
 * rebuilds the error text and raises the results-changed notification. Proceed refuses to move on
 * while error text exists; otherwise it raises the results and template update events, which come
 * back into SyncUIWithResults, and then navigates to template configuration. Loading a template
 * replaces the template manager's content and raises the template update event.
 */
using WelviTix.Models;
using WelviTix.Utilities;
using System;
using System.IO;
using Xamarin.Forms;
using static WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.ViewModels
{
   public class DocInfoViewModel_t : ViewModelBase_t
   {
      DelegateCommand proceed;
      DelegateCommand loadTemplate;
      string errorMessageLabel;

      /// <summary>
      /// Removing the handler before adding it keeps UpdateTemplateFileName from being attached
      /// twice to this instance. Template updates refresh both the name and all fields; results
      /// updates only resync the fields.
      /// </summary>
      public DocInfoViewModel_t(MainModel_t modelIn)
      {
         appModel = modelIn;

         // Announces the template name at construction, before any update event has fired.
         NotifyPropertyChanged(nameof(TemplateFileName));

         appModel.OnUpdateTemplateFile -= UpdateTemplateFileName;
         appModel.OnUpdateTemplateFile += UpdateTemplateFileName;

         appModel.OnUpdateResultsFile += SyncUIWithResults;
         appModel.OnUpdateTemplateFile += SyncUIWithResults;
      }

      // Model members
      public string Username
      {
         get => ResultsManagerModel.results.Username;
         // An unchanged value returns early, so neither validation nor the results-changed
         // notification runs. Username, SampleID and SlideID all follow the same order: store,
         // validate, notify. Date skips validation and has no border color.
         set
         {
            if (ResultsManagerModel.results.Username == value)
            {
               return;
            }
            ResultsManagerModel.results.Username = value;
            ValidateFields();
            MainModel_t.ThrowResultsChanged();
         }
      }
      public string SampleID
      {
         get => ResultsManagerModel.results.SampleID;
         set
         {
            if (ResultsManagerModel.results.SampleID == value)
            {
               return;
            }
            ResultsManagerModel.results.SampleID = value;
            ValidateFields();
            MainModel_t.ThrowResultsChanged();
         }
      }
      public string SlideID
      {
         get => ResultsManagerModel.results.SlideID;
         set
         {
            if (ResultsManagerModel.results.SlideID == value)
            {
               return;
            }
            ResultsManagerModel.results.SlideID = value;
            ValidateFields();
            MainModel_t.ThrowResultsChanged();
         }
      }
      public string Date
      {
         get => ResultsManagerModel.results.Date;
         set
         {
            if (ResultsManagerModel.results.Date == value)
            {
               return;
            }
            ResultsManagerModel.results.Date = value;
            MainModel_t.ThrowResultsChanged();
         }
      }
      /// <summary>
      /// Shows the template path's file name without its folder or extension; for example, a
      /// FileName of Templates/Run1.xml gives Run1. The setter ignores any value, so a two-way
      /// binding cannot change it.
      /// </summary>
      public string TemplateFileName
      {
         get => Path.GetFileNameWithoutExtension(TemplateManagerModel.FileName);
         set { }
      }
      public string ErrorMessageLabel
      {
         get => errorMessageLabel;
         set => SetProperty(ref errorMessageLabel, value);
      }

      // field borders
      Color usernameBorderColor = UIConstants.NORMAL_COLOR;
      public Color UsernameBorderColor
      {
         get => usernameBorderColor;
         set => SetProperty(ref usernameBorderColor, value);
      }
      Color sampleIDBorderColor = UIConstants.NORMAL_COLOR;
      public Color SampleIDBorderColor
      {
         get => sampleIDBorderColor;
         set => SetProperty(ref sampleIDBorderColor, value);
      }

      Color slideIDBorderColor = UIConstants.NORMAL_COLOR;
      public Color SlideIDBorderColor
      {
         get => slideIDBorderColor;
         set => SetProperty(ref slideIDBorderColor, value);
      }

      // command items
      public DelegateCommand Proceed
      {
         get
         {
            if (proceed == null)
            {
               proceed = new DelegateCommand(ProceedHelper);
            }
            return proceed;
         }
      }
      public DelegateCommand LoadTemplate
      {
         get
         {
            if (loadTemplate == null)
            {
               loadTemplate = new DelegateCommand(LoadTemplateHelper);
            }
            return loadTemplate;
         }
      }

      async void ProceedHelper()
      {
         // With a null label, the null-conditional yields null and the comparison is false. Both
         // null and empty text therefore count as valid and let the user proceed.
         if (ErrorMessageLabel?.Length > 0)
         {
            await Application.Current.MainPage.DisplayAlert(PleaseCorrectInvalidFields, ErrorMessageLabel, OK);
            return;
         }

         // Raising both update events makes every subscriber, including this view model, resync
         // with the current results and template before the view changes.
         appModel.ThrowUpdateResultsFile(this, null);
         appModel.ThrowUpdateTemplateFile(this, null);

         Navigator.Notify("GoToTemplateConfigView");
      }
     
      async void LoadTemplateHelper()
      {
         // When a template name is already shown, the user must confirm replacing it. Cancelling
         // leaves the current template untouched.
         if (!string.IsNullOrEmpty(TemplateFileName))
         {
            bool result = await Application.Current.MainPage.DisplayAlert(Warning, UnsavedTemplate, APPLY, CANCEL);
            if (!result) return;
         }

         // The picker is asked for a single template file. A null result, or anything other than
         // exactly one path, ends the load without changes.
         string[] fileChoice = await App.PlatformInterface.FileOpenPickerAsync(null, FileType_t.TemplateFile, false);
         if (fileChoice == null)
         {
            // For some reason the file picker failed
            return;
         }
         if (fileChoice.Length != 1)
         {
            // No templates were selected
            return;
         }
         TemplateManagerModel.ReadTemplateFile(fileChoice[0]);

         appModel.ThrowUpdateTemplateFile(this, null);

         MainModel_t.ThrowResultsChanged();
      }

      void ValidateFields()
      {
         // A field is valid when it contains only allowed characters and is at most
         // MAX_CHARACTER_LENGTH long. An ID exactly at the limit passes the length check; one
         // character longer fails it. Any red border fills ErrorMessageLabel with the message
         // quoting the limit. When all fields are valid the label is set to empty, which
         // ProceedHelper treats as no error.
         UsernameBorderColor = (UIConstants.ContainsOnlyAllowedCharacters(Username) && Username.Length <= UIConstants.MAX_CHARACTER_LENGTH) ? UIConstants.NORMAL_COLOR : UIConstants.ERROR_COLOR;

         SampleIDBorderColor = (UIConstants.ContainsOnlyAllowedCharacters(SampleID) && SampleID.Length <= UIConstants.MAX_CHARACTER_LENGTH) ? UIConstants.NORMAL_COLOR : UIConstants.ERROR_COLOR;

         SlideIDBorderColor = (UIConstants.ContainsOnlyAllowedCharacters(SlideID) && SlideID.Length <= UIConstants.MAX_CHARACTER_LENGTH) ? UIConstants.NORMAL_COLOR : UIConstants.ERROR_COLOR;

         ErrorMessageLabel = (UsernameBorderColor == UIConstants.ERROR_COLOR ||
                              SampleIDBorderColor == UIConstants.ERROR_COLOR ||
                              SlideIDBorderColor == UIConstants.ERROR_COLOR)
                              ? InputFieldsMayContain1 + UIConstants.MAX_CHARACTER_LENGTH + InputFieldsMayContain2 : "";
      }
      void UpdateTemplateFileName(object sender, EventArgs args)
      {
         NotifyPropertyChanged(nameof(TemplateFileName));
      }

      /// <summary>
      /// Re-announces every bound field after results or a template change, then revalidates. This
      /// makes the border colors and error text match the new values rather than the previous ones.
      /// </summary>
      void SyncUIWithResults(object sender, EventArgs e)
      {
         NotifyPropertyChanged(nameof(Username));
         NotifyPropertyChanged(nameof(SampleID));
         NotifyPropertyChanged(nameof(SlideID));
         NotifyPropertyChanged(nameof(Date));
         NotifyPropertyChanged(nameof(TemplateFileName));
         ValidateFields();
      }
   }
}
