/*
 * Builds the DALI communication stack and the command handler that sits on top of it.
 * CreateDaliCommunicationModule registers the embedded assemblies for dynamic loading. It then
 * wires one shared list of two communicators into a command sender, a device controller, a device
 * discovery and the service that groups them. CreateDaliCommHandler wraps a freshly built module
 * in a DaliCommLayer together with MemoryBanksDatabaseHandler.Instance. Every object created here
 * receives the same static cancellation token.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using CommLayerInterface;
using DatabaseHandler;
using NetworkLayout;
using Utility;
using Utility.Types;

namespace DaliCommunicationModule
{
    /// <summary>
    /// Factory class DaliCommunicationFactory for the DaliCommunicationModule.
    /// </summary>
    public static class DaliCommunicationFactory
    {
        #region Private fields

        /// <summary>
        /// The needed dlls
        /// </summary>
        private static readonly List<string> _neededDlls = new List<string>();

        /// <summary>
        /// The cancellation token
        /// </summary>
        private static readonly CancellationToken _cancellationToken = new CancellationToken();

        #endregion

        #region Public methods

        /// <summary>
        /// Creates the DALI communication module.
        /// </summary>
        /// <returns>The DALI communication module.</returns>
        public static IDaliCommunicationModule CreateDaliCommunicationModule()
        {
            // Assembly registration runs before any communicator or module object is constructed.
            LoadEmbeddedDlls();
            // The token is default-constructed, so it can never be cancelled; the discovery built
            // with it cannot be stopped through this token.
            return CreateDaliCommmunicationModule(_cancellationToken);
        }

        /// <summary>
        /// Creates the DALI comm handler.
        /// </summary>
        /// <returns>The DALI comm handler.</returns>
        public static ICommHandler CreateDaliCommHandler()
        {
            // Each call builds and returns a new module and a new layer; nothing is cached, so two
            // handlers never share communicator instances.
            ICommHandler communicator = new DaliCommLayer(MemoryBanksDatabaseHandler.Instance, CreateDaliCommunicationModule(), _cancellationToken);

            return communicator;
        }

        /// <summary>
        /// Loads the embedded DLLS.
        /// </summary>
        public static void LoadEmbeddedDlls()
        {
            // Nine names from resource strings are collected before the single registration call
            // below, which takes the executing assembly as the source.
            _neededDlls.Add(ResourceStrings.GetString(35147));
            _neededDlls.Add(ResourceStrings.GetString(35317));
            _neededDlls.Add(ResourceStrings.GetString(35101));
            _neededDlls.Add(ResourceStrings.GetString(35273));
            _neededDlls.Add(ResourceStrings.GetString(35091));
            _neededDlls.Add(ResourceStrings.GetString(35291));
            _neededDlls.Add(ResourceStrings.GetString(35108));
            _neededDlls.Add(ResourceStrings.GetString(35126));
            _neededDlls.Add(ResourceStrings.GetString(35307));

            AssemblyLoading.EnableDynamicLoadingForDlls(Assembly.GetExecutingAssembly(), _neededDlls, ResourceStrings.GetString(35238));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Creates the DALI communication module.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The DALI communication module.</returns>
        private static IDaliCommunicationModule CreateDaliCommmunicationModule(CancellationToken cancellationToken)
        {
            // One list instance is shared by every component below, so all of them address the
            // same two communicator objects.
            List<CommLayerBase> communicators = new List<CommLayerBase> { new DaliCommunicator(), new LunatoneDaliDevice() };
            CommandModule commandModule = new DaliCommandSender(communicators);
            MemoryBankModule memoryBankModule = new DaliDeviceController(communicators);
            // The memory bank module is built before discovery because discovery takes it as a
            // constructor argument, along with the token.
            DaliDeviceDiscovery deviceDiscovery = new DaliDeviceDiscovery(communicators, memoryBankModule, cancellationToken);

            // The service receives the same list and component instances that were wired together
            // above.
            IDaliCommunicationModule daliCommunicationModule = new DaliCommunicationService(communicators, commandModule, memoryBankModule, deviceDiscovery);

            return daliCommunicationModule;
        }

        #endregion
    }
}
