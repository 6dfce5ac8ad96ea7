using System;
using System.ServiceModel;

namespace TrackerPilot.WizardRemoteControl.Contracts
{
    /// <summary>
    /// The remote-control service that a running TrackerPilot wizard serves on port 22334.
    /// </summary>
    [ServiceContract]
    public interface IWizardRemoteControl
    {
        /// <summary>
        /// Returns the version of the service, which decides between net.tcp and http.
        /// </summary>
        [OperationContract]
        Version GetVersion();

        /// <summary>
        /// Press a wizard button.
        /// </summary>
        [OperationContract]
        void PressButton(String buttonName);

        /// <summary>
        /// Set the input value of an input control from the wizard.
        /// </summary>
        [OperationContract]
        void SetFieldValue(String fieldName, String fieldValue);
    }
}
