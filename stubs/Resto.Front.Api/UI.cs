/*
 * Stand-in of the host's plug-in API (Resto.Front.Api): dialogs, operation contexts, exceptions
 * and attributes. The host shows the dialogs; the host stand-in does so on its console.
 */
using System;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>
        /// Returns the entered value, such as a PhoneInputDialogResult, or null when cancelled.
        /// </summary>
        object ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings, string okButtonText, string cancelButtonText);
        bool ShowYesNoPopup(string title, string message, string yesButtonText = null, string noButtonText = null);
        /// <summary>
        /// True for the yes button, false for no, null for cancel.
        /// </summary>
        bool? ShowYesNoCancelPopup(string title, string message, string yesButtonText, string noButtonText, string cancelButtonText);
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
        /// <summary>
        /// Returns the typed text, or null when cancelled.
        /// </summary>
        string ShowKeyboard(string caption, string initialText);
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// Tells the host that a payment action failed, with the message to show the cashier.
    /// </summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Tells the host that the cashier cancelled a payment action.
    /// </summary>
    public class PaymentActionCancelledException : Exception
    {
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// Names the licence module that the host checks before it loads the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public class UsedImplicitlyAttribute : Attribute
    {
    }
}
