/*
 * Provides a context menu for an auto-update model that shows only the commands that fit the
 * model's current status. The constructor subscribes to the model's UpdateStatusChanged event,
 * creates one details dialog and adds five items that are later found by their Name. Clicking an
 * item calls the model (ApplyUpdate, CancelAsync, CheckForUpdateAsync) or shows the dialog, and
 * any exception thrown by those model calls is written to the debug log instead of leaving the
 * click handler. Each status change is mapped to a visibility for every item, applied through a
 * helper that moves the work onto the UI thread when the event arrives from another thread.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorriLor.Core.Library.Classes;
using RalviDex.AutoUpdateClient;

namespace AutoUpdateUi
{
    internal class UpdateContextMenu : ContextMenu
    {
        #region Menu Item Names
        /// <summary>
        /// These names are compared with MenuItem.Name when visibility changes, so they must stay
        /// distinct; every item whose name matches is toggled.
        /// </summary>
        private const string CMD_DETAILS = "m_details";
        private const string CMD_CHECK_FOR_UPDATE = "m_checkForUpdate";
        private const string CMD_APPLY_UPDATE = "m_applyUpdate";
        private const string CMD_CANCEL = "m_cancel";
        private const string CMD_RETRY = "m_retry";
        #endregion

        #region Instance Members
        /// <summary>
        /// Supplies the status that drives item visibility and receives every command the click
        /// handlers issue; the details dialog is given the same instance.
        /// </summary>
        private readonly AutoUpdateModel m_automaticUpdate;

        /// <summary>
        /// Built once in the constructor and reused, which lets Detail_ItemClick tell whether it is
        /// already open.
        /// </summary>
        private readonly UpdateDetailsDialog m_updateDialog;
        #endregion

        #region Constructor
        public UpdateContextMenu(AutoUpdateModel p_automaticUpdate)
        {
            m_automaticUpdate = p_automaticUpdate;
            m_automaticUpdate.UpdateStatusChanged += UpdateStatusChanged;
            m_updateDialog = new UpdateDetailsDialog(p_automaticUpdate);

            // Items appear in the order they are added. Until the first status change, only cancel
            // and details are visible and the other three start collapsed.
            var l_cancelItem = new MenuItem
            {
                Header = UpdateStrings.CONTEXT_MENU_ITEM_CANCEL_TEXT,
                Name = CMD_CANCEL,
                Visibility = Visibility.Visible
            };
            l_cancelItem.Click += Cancel_ItemClick;
            Items.Add(l_cancelItem);

            var l_applyUpdateItem = new MenuItem
            {
                Header = UpdateStrings.CONTEXT_MENU_ITEM_APPLY_UPDATE,
                Name = CMD_APPLY_UPDATE,
                Visibility = Visibility.Collapsed
            };
            l_applyUpdateItem.Click += ApplyUpdate_ItemClick;
            Items.Add(l_applyUpdateItem);

            var l_retryUpdateItem = new MenuItem
            {
                Header = UpdateStrings.CONTEXT_MENU_ITEM_RETRY,
                Name = CMD_RETRY,
                Visibility = Visibility.Collapsed
            };
            // Retry shares the check handler, so both items start a fresh check and differ only in
            // their label.
            l_retryUpdateItem.Click += CheckForUpdate_ItemClick;
            Items.Add(l_retryUpdateItem);

            var l_checkForUpdateItem = new MenuItem
            {
                Header = UpdateStrings.CONTEXT_MENU_ITEM_CHECK_FOR_UPDATE_TEXT,
                Name = CMD_CHECK_FOR_UPDATE,
                Visibility = Visibility.Collapsed
            };
            l_checkForUpdateItem.Click += CheckForUpdate_ItemClick;
            Items.Add(l_checkForUpdateItem);

            var l_detailsItem = new MenuItem
            {
                Header = UpdateStrings.CONTEXT_MENU_ITEM_DETAILS_TEXT,
                Name = CMD_DETAILS,
                Visibility = Visibility.Visible
            };
            l_detailsItem.Click += Detail_ItemClick;
            Items.Add(l_detailsItem);
        }
        #endregion

        #region Event Handler Methods
        /// <summary>
        /// Asks the model to apply the update. A failure is logged with the item's header text as a
        /// prefix and is not rethrown.
        /// </summary>
        private void ApplyUpdate_ItemClick(object sender, RoutedEventArgs e)
        {
            try
            {
                m_automaticUpdate.ApplyUpdate();
            }
            catch (Exception ex)
            {
                // The header text plus " '{0}'" forms the format string, and the exception's text
                // fills the placeholder.
                LogWriter.writeDebugMessageToLog(string.Format(UpdateStrings.CONTEXT_MENU_ITEM_APPLY_UPDATE + " '{0}'", ex), LocalClassNameHelper.CLASS_NAME);
            }
        }

        /// <summary>
        /// Cancels the update.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private void Cancel_ItemClick(object sender, RoutedEventArgs e)
        {
            try
            {
                m_automaticUpdate.CancelAsync();
            }
            catch (Exception ex)
            {
                LogWriter.writeDebugMessageToLog(string.Format(UpdateStrings.CONTEXT_MENU_ITEM_CANCEL_TEXT + " '{0}'", ex), LocalClassNameHelper.CLASS_NAME);
            }
        }

        /// <summary>
        /// Checks for updates.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private void CheckForUpdate_ItemClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only an exception thrown by this call itself is caught; the check's outcome
                // comes back through UpdateStatusChanged.
                m_automaticUpdate.CheckForUpdateAsync();
            }
            catch (Exception ex)
            {
                LogWriter.writeDebugMessageToLog(string.Format(UpdateStrings.CONTEXT_MENU_ITEM_CHECK_FOR_UPDATE_TEXT + " '{0}'", ex), LocalClassNameHelper.CLASS_NAME);
            }
        }

        /// <summary>
        /// Shows the details Dialog.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private void Detail_ItemClick(object sender, RoutedEventArgs e)
        {
            // Opens the dialog modally if it is not showing; ShowDialog does not return until the
            // dialog closes. A dialog that is already open is only brought into focus.
            if (!m_updateDialog.Visible)
            {
                m_updateDialog.ShowDialog();
            }
            else
            {
                m_updateDialog.Focus();
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Changes mainmenu item depending on update status.
        /// </summary>
        /// <param name="p_itemName">The item's name.</param>
        /// <param name="p_visible">The item's visibility.</param>
        private void ChangeVisibilityOfMenuItem(string p_itemName, bool p_visible)
        {
            // CheckAccess is true only on the thread that owns the menu. Any other caller
            // re-queues the same call with BeginInvoke and returns at once, so the change is
            // applied later on the UI thread.
            if (Dispatcher.CheckAccess())
            {
                // The cast holds because the constructor adds only MenuItem instances.
                foreach (MenuItem item in Items)
                {
                    // An unknown name matches nothing and changes nothing.
                    if (item.Name.Equals(p_itemName))
                    {
                        item.Visibility = p_visible ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => ChangeVisibilityOfMenuItem(p_itemName, p_visible)));
            }
        }
        #endregion

        #region Event Methods
        /// <summary>
        /// Updates the menu if the update status changed.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private void UpdateStatusChanged(object sender, PropertyChangedEventArgs e)
        {
            // The status is read from the model when this runs, and the event's property name is
            // ignored, so any raised change re-evaluates the whole menu. Every case except
            // UpdateFound sets all five items, so the result depends only on the status. For
            // example, Error shows only retry and details.
            switch (m_automaticUpdate.UpdateStatus)
            {
                // Idle and NoUpdateAvailable give the same layout, with only check for update
                // showing.
                case AutoUpdateModel.Status.Idle:
                    ChangeVisibilityOfMenuItem(CMD_CANCEL, false);
                    ChangeVisibilityOfMenuItem(CMD_APPLY_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_RETRY, false);
                    ChangeVisibilityOfMenuItem(CMD_CHECK_FOR_UPDATE, true);
                    ChangeVisibilityOfMenuItem(CMD_DETAILS, false);
                    break;
                // While a check or download runs, cancel and details are shown.
                case AutoUpdateModel.Status.Checking:
                case AutoUpdateModel.Status.Downloading:
                    ChangeVisibilityOfMenuItem(CMD_CANCEL, true);
                    ChangeVisibilityOfMenuItem(CMD_APPLY_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_RETRY, false);
                    ChangeVisibilityOfMenuItem(CMD_CHECK_FOR_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_DETAILS, true);
                    break;
                case AutoUpdateModel.Status.NoUpdateAvailable:
                    ChangeVisibilityOfMenuItem(CMD_CANCEL, false);
                    ChangeVisibilityOfMenuItem(CMD_APPLY_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_RETRY, false);
                    ChangeVisibilityOfMenuItem(CMD_CHECK_FOR_UPDATE, true);
                    ChangeVisibilityOfMenuItem(CMD_DETAILS, false);
                    break;

                // Leaves all items as the previous status set them.
                case AutoUpdateModel.Status.UpdateFound:
                    break;
                // Offers apply and details once the update is ready.
                case AutoUpdateModel.Status.ReadyToApply:
                    ChangeVisibilityOfMenuItem(CMD_CANCEL, false);
                    ChangeVisibilityOfMenuItem(CMD_APPLY_UPDATE, true);
                    ChangeVisibilityOfMenuItem(CMD_RETRY, false);
                    ChangeVisibilityOfMenuItem(CMD_CHECK_FOR_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_DETAILS, true);
                    break;
                // During and after the update, every item is hidden and the menu has nothing to
                // show.
                case AutoUpdateModel.Status.Updating:
                case AutoUpdateModel.Status.UpdateFinished:
                    ChangeVisibilityOfMenuItem(CMD_CANCEL, false);
                    ChangeVisibilityOfMenuItem(CMD_APPLY_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_RETRY, false);
                    ChangeVisibilityOfMenuItem(CMD_CHECK_FOR_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_DETAILS, false);
                    break;

                // Offers retry in place of check for update and keeps details available.
                case AutoUpdateModel.Status.Error:
                    ChangeVisibilityOfMenuItem(CMD_CANCEL, false);
                    ChangeVisibilityOfMenuItem(CMD_APPLY_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_RETRY, true);
                    ChangeVisibilityOfMenuItem(CMD_CHECK_FOR_UPDATE, false);
                    ChangeVisibilityOfMenuItem(CMD_DETAILS, true);
                    break;
            }
        }
        #endregion
    }
}
