/*
 * Connects the shared version check to WPF: the callback from VersionCheck.CheckForUpdates is
 * passed to the owner window's dispatcher. HandleResponse then reports a failure, an up-to-date
 * version or an available update through output, and for an update it also shows UpdateDetected as
 * a modal dialog.
 */
using System;
using System.Windows;
using Project.Client.Connection;
using CyroRix.Net;

namespace Project.Client.WPF
{
    public static class VersionCheckWPF
    {
        /// <summary>
        /// Checks for updates and, when outdated, shows UpdateDetected over owner
        /// </summary>
        public static void CheckForUpdates(Connection_PHP.WWWOutputHandler output, Window owner)
        {
            // The answer comes on a pool thread; the window is shown on the owner's thread.
            VersionCheck.CheckForUpdates(
                args => owner.Dispatcher.BeginInvoke(new Action(() => HandleResponse(args, output, owner))),
                output);
        }

        private static void HandleResponse(UpdateResponseArgs args, Connection_PHP.WWWOutputHandler output, Window owner)
        {
            // Success is tested first, so a failed check never looks at Outdated, even when it is
            // set.
            if (!args.Success)
            {
                output(string.Format("Update check failed: {0}", args.Error));
            }
            else if (!args.Outdated)
            {
                output(string.Format("{0} {1} is up to date", ProjectClient.ProjectConst, ProjectClient.VersionConst));
            }
            else
            {
                output(string.Format("Update available: {0}", args.ServerVersion));
                UpdateDetected dialog = new UpdateDetected
                {
                    Owner = owner,
                    UpdateURL = args.UpdateUrl,
                    UpdateVersion = args.ServerVersion,
                    Changelog = args.Changelog
                };
                // Owner is set before ShowDialog, so the dialog stays above that window, and the
                // call blocks inside the dispatcher callback until the dialog closes.
                dialog.ShowDialog();
            }
        }
    }
}
