using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviTix.Utilities
{
    /// <summary>
    /// A static class that allows subscribing to navigation events one at a time. 
    /// </summary>
    public static class Navigator
    {
        // the dictionary that stores a string key (we will later use a constant for this key) and a list of actions to do when navigating
        static readonly IDictionary<string, List<Action<object>>> navDict = new Dictionary<string, List<Action<object>>>();

        // stores the last token navigated to, for the renavigate function
        static string lastToken = "";

        /// <summary>
        /// subscribes an action to be called when the app navigates to a view
        /// </summary>
        /// <param name="token">a token which indicates what view to navigate to</param>
        /// <param name="callback">an action, with an object as a parameter, to call when we navigate</param>
        public static void Subscribe(string token, Action<object> callback)
        {
            // Each token gets its own list of callbacks; the first subscription creates the list.
            if (!navDict.ContainsKey(token)) {
                List<Action<object>> list = new List<Action<object>> {
                    callback
                };
                navDict.Add(token, list);
            }
            else {
                var match = false;
                foreach(var cb in navDict[token]) {
                    // Duplicates are detected by delegate equality (method and target), as
                    // Unsubscribe removes them, so a second instance's handler is added too.
                    if (cb.Equals(callback)) {
                        match = true;
                        break;
                    }
                }
                if (!match) {
                    navDict[token].Add(callback);
                }
            }
        }


        /// <summary>
        /// Unsubscribes a given callback to n avigation 
        /// </summary>
        /// <param name="token">a token indicating what view to navigate to</param>
        /// <param name="callback">the action to remove from the listeners for this view navigation</param>
        public static void Unsubscribe(string token, Action<object> callback)
        {
            if (navDict.ContainsKey(token)) {
                // Removal uses delegate equality, which includes the target, as Subscribe does.
                navDict[token].Remove(callback);
            }
        }


        /// <summary>
        ///     Notifies the current page that it needs to update at the next OnLoad step
        ///     Does not cause an actual navigation
        /// </summary>
        /// <param name="token">reference to subscriptions</param>
        /// <param name="args">additional parameters to the action handler(s) function</param>
        public static void Notify(string token, object args = null)
        {
            // we try to collect memeory whenever we go to a new page.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
            
            // Stored even if the token has no subscribers, so Renotify still logs it.
            lastToken = token; // store the last view for a renavigate later

            // log this action for accounting
            Logger.AddLog("Navigating to token " + token);

            // traverse all actions associated with this particular navigation destination
            if (navDict.ContainsKey(token)) {
                // Callbacks run synchronously in subscription order; one that subscribes or
                // unsubscribes the same token during the loop invalidates the enumeration.
                foreach (var func in navDict[token]) {
                    func(args);
                }
            }
        }

        /// <summary>
        /// Renotifies the event subscribers of the intent to notify of the last event.
        /// </summary>
        public static void Renotify()
        {
            // log the action for accounting
            Logger.AddLog("Renavigating to previous token " + lastToken);

            // send a null argument to the subscriptions of a normal notify
            if (navDict.ContainsKey(lastToken)) {
                // The original args are not kept, so subscribers always get null here.
                foreach (var func in navDict[lastToken]) {
                    func(null);
                }
            }
        }
    }
}
