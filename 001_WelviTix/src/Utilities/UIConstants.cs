/*
 * Holds shared UI constants and builds the column lists for result tables from the enabled
 * channels in the template settings. GetMemberNames yields property-style keys and
 * GetParameterNames yields the matching translated labels. Both walk the same channels in the same
 * order and skip the same ones, so positions line up when both are called with the same addSpecial
 * flag. The two colors are read from the application resources when the class is first used, so
 * those keys must exist by then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WelviTix.Models;
using Xamarin.Forms;

namespace WelviTix.Utilities
{
    public static class UIConstants
    {
        /// <summary>
        /// Both patterns allow letters, digits, parentheses, space, underscore, hyphen and dot. The
        /// first ends with \z so that no trailing newline slips through, and the second also allows
        /// CR and LF. An empty string matches either pattern.
        /// </summary>
        private static readonly Regex CHARACTER_FILTER_WITHOUT_NEWLINE = new Regex(@"^[a-zA-Z0-9() _\-.]*\z");
        private static readonly Regex CHARACTER_FILTER_WITH_NEWLINE = new Regex(@"^[a-zA-Z0-9() _\-.\r\n]*$");

        /// <summary>
        /// Returns true only when every character of input is in the allowed set; newlines pass
        /// only when allowNewline is set.
        /// </summary>
        public static bool ContainsOnlyAllowedCharacters(string input, bool allowNewline = false)
        {
            if (allowNewline && CHARACTER_FILTER_WITH_NEWLINE.IsMatch(input))
                return true;
            return CHARACTER_FILTER_WITHOUT_NEWLINE.IsMatch(input);
        }

        public static readonly Color NORMAL_COLOR = (Color)Application.Current.Resources["NormalTextColor"];
        public static readonly Color ERROR_COLOR = (Color)Application.Current.Resources["ErrorColor"];

        public const string FILE_RESULT = ".brResult";
        public const string FILE_TEMPLATE = ".brTemplate";

        public const int MAX_CHARACTER_LENGTH = 30;
        public const int MAX_DISPLAY_LENGTH = 17;
        public const int DEFINITION_MAX_CHARACTER_LENGTH = 250;
        public const double TABLE_COLUMN_WIDTH = 70.0;

        // cell types gathered from the circleInfo struct, there is more information contained there, including possibility for 
        // java style parameter passes and a boolean isConfirmed field for additional options
        public static readonly string[] OPTION_SPECIAL = {
            Resources.GlobalizationResources.GlobalizationResources.Confirmed,
            Resources.GlobalizationResources.GlobalizationResources.ID,
            Resources.GlobalizationResources.GlobalizationResources.Comments,
            Resources.GlobalizationResources.GlobalizationResources.XName,
            Resources.GlobalizationResources.GlobalizationResources.YName
        };
        /// <summary>
        /// Kept in the same order as OPTION_SPECIAL, so index i names the same column in both
        /// arrays.
        /// </summary>
        public static readonly string[] MEMBER_SPECIAL = { "IsConfirmed", "Index", "Comments", "X", "Y" }; // special cases that don't have an extra channel tacked onto the end

        public static readonly string[] OPTION_NAMES = {
            Resources.GlobalizationResources.GlobalizationResources.Area,
            Resources.GlobalizationResources.GlobalizationResources.Diameter,
            Resources.GlobalizationResources.GlobalizationResources.AspectRatio,
            Resources.GlobalizationResources.GlobalizationResources.Fluor,
            Resources.GlobalizationResources.GlobalizationResources.Perimeter
        };
        /// <summary>
        /// Kept in the same order as OPTION_NAMES and UNIT_NAMES; index 3 is the only option a
        /// bright field channel gets.
        /// </summary>
        public static readonly string[] MEMBER_NAMES =  { "Area", "Diameter", "AspectRatio", "Fluorescence", "Perimeter" };
        /// <summary>
        /// Indexes OPTION_NAMES, MEMBER_NAMES and UNIT_NAMES; a position is in microns, as a
        /// diameter is.
        /// </summary>
        public enum Result { Area, Diameter, AspectRatio, Intensity, Perimeter, Center = Diameter }

        public static readonly string[] UNIT_NAMES = {
            Resources.GlobalizationResources.GlobalizationResources.MicronsSquared,
            Resources.GlobalizationResources.GlobalizationResources.Microns,
            Resources.GlobalizationResources.GlobalizationResources.MicronsPerMicrons,
            Resources.GlobalizationResources.GlobalizationResources.counts,
            Resources.GlobalizationResources.GlobalizationResources.Microns
        };

        public static string[] GetMemberNames(bool addSpecial)
        {
            var names = new List<string>();
            var channelIndex = 0;

            if (addSpecial) {
                names.AddRange(MEMBER_SPECIAL);
            }

            // Produces names like "Area[0]", where the index counts the enabled channels, bright
            // field included, as the channel rows of the results do.
            foreach (var info in TemplateManagerModel.templateSettings.ChannelInformation) {
                // Disabled channels are skipped without advancing channelIndex, so the indices
                // stay dense. For example, an enabled bright field followed by one other enabled
                // channel gives Fluorescence[0], then Area[1] through Perimeter[1].
                if (!info.ChannelEnabled) continue;

                // Bright field is detected by comparing the lowercased channel name with
                // ChannelInformation_t.BRIGHT_FIELD_NAME. It gets a single key from
                // MEMBER_NAMES[Length - 2], which is Fluorescence, but it still uses up a channel
                // index.
                if (ChannelInformation_t.BRIGHT_FIELD_NAME == info.ChannelName.ToLowerInvariant()) {
                    // bright field (aka Fluorescence) has only one valid option  
                    names.Add(MEMBER_NAMES[MEMBER_NAMES.Length - 2] + "[" + channelIndex.ToString() + "]");
                    ++channelIndex;
                    continue;
                }

                foreach (string option in MEMBER_NAMES) {
                    names.Add(option + "[" + channelIndex.ToString() + "]");
                }

                ++channelIndex;

            }
            // Only reached when addSpecial is false and no channel is enabled, so the caller
            // always gets at least one entry.
            if (names.Count == 0) {
                names.Add(Resources.GlobalizationResources.GlobalizationResources.Invalid);
            }

            return names.ToArray();
        }

        public static string[] GetParameterNames(bool addSpecial)
        {
            var names = new List<string>();

            if (addSpecial) {
                names.AddRange(OPTION_SPECIAL);
            }

            foreach (var info in TemplateManagerModel.templateSettings.ChannelInformation) {
                if (!info.ChannelEnabled) continue;

                if (ChannelInformation_t.BRIGHT_FIELD_NAME == info.ChannelName.ToLowerInvariant()) {
                    // bright field (aka Fluorescence) has only one valid option  
                    names.Add(OPTION_NAMES[OPTION_NAMES.Length - 2] + " [" + info.ChannelName + "]");
                    continue;
                }

                foreach (string option in OPTION_NAMES) {
                    names.Add(option + " [" + info.ChannelName + "]");
                }
            }
            // Empty only when addSpecial is false and no channel is enabled; a single placeholder
            // keeps the array non-empty.
            if (names.Count == 0) {
                names.Add(Resources.GlobalizationResources.GlobalizationResources.NoChannelsEnabled);
            }

            return names.ToArray();
        }
    }
}
