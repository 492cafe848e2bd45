/*
 * Hosts a channel name picker and stops index 5 from staying selected by restoring the last
 * accepted index.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelView_t : ContentView
    {
        /// <summary>
        /// Last accepted picker index; -1 means no selection.
        /// </summary>
        int previousChannelNamePickerSelectedIndex = -1;

        public ChannelView_t()
        {
            InitializeComponent();
        }

        void ChannelNamePickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // Don't allow the item at SelectedIndex 5 to be selected.
            if (ChannelNamePicker.SelectedIndex == 5)
            {
                // If index 5 is the first pick, this sets -1 and clears the selection.
                ChannelNamePicker.SelectedIndex = previousChannelNamePickerSelectedIndex;
            }

            // Reads the index after any revert, so 5 is not stored.
            previousChannelNamePickerSelectedIndex = ChannelNamePicker.SelectedIndex;
        }
    }
}
