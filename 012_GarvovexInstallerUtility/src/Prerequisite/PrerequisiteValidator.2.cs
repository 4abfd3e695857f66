/*
 * Produces lists of ValidationMessageEntity describing conditions found on the machine before
 * installing. DetectRiskyProcesses asks the injected system dependency manager whether each of a
 * fixed set of process names is running, and turns the localized names of those found into error
 * entries through CreateRiskyProcessMessages. DoServiceStateValidation reads each given service's
 * Start value through the injected registry manager and reports the disabled ones. Both return an
 * empty list, not null, when nothing is found.
 */
using System;
using System.Collections.Generic;

namespace Garvovex.Installer.Utility.Prerequisite
{
    using System.ServiceProcess;

    using Microsoft.Win32;

    using Garvovex.Installer.Localization;
    using Garvovex.Installer.Utility.FileSystem;
    using Garvovex.Installer.Utility.Interfaces;
    using Garvovex.Installer.Utility.Logging;

    public class PrerequisiteValidator: IPrerequisiteValidator
    {
        private readonly IRegistryManager _registryManager;
        private readonly ISystemDependencyManager _systemDependencyManager;

        public PrerequisiteValidator(IRegistryManager registryManager, ISystemDependencyManager systemDependencyManager)
        {
            _registryManager = registryManager;
            _systemDependencyManager = systemDependencyManager;
        }

        public List<ValidationMessageEntity> DetectRiskyProcesses()
        {
            // Keys are the process names passed to IsProcessRunning; values are the localized
            // names shown in the messages.
            var rprocessList = new Dictionary<string, string>()
            {
                { "procexp64", CommonStrings.procexp64 },
                { "mmc", CommonStrings.mmc },
                { "Taskmgr", CommonStrings.Taskmgr },
            };


            var runningProcesses = new List<string>();

            foreach (var process in rprocessList.Keys)
            {
                var runningProcess = _systemDependencyManager.IsProcessRunning(process);
                if (!runningProcess) continue;
                // The localized name, not the process name, is what ends up in the message.
                var riskyProcess = rprocessList[process];
                runningProcesses.Add(riskyProcess);
            }

            return CreateRiskyProcessMessages(runningProcesses);
        }
        
        public List<ValidationMessageEntity> DoServiceStateValidation(List<string> services)
        {
            var validationMessages = new List<ValidationMessageEntity>();

            // A null list throws here, outside the try; duplicate service names yield duplicate
            // messages.
            foreach (var service in services)
            {
                // A value that Convert.ToInt32 cannot parse, or any failure in the read, throws
                // into the empty catch, so that service is skipped with no message and no log
                // entry.
                try
                {
                    var value = _registryManager.ReadValue(Registry.LocalMachine, $@"SYSTEM\CurrentControlSet\Services\{service}", "Start");
                    // A Start value of 4 marks a disabled service in the Windows service
                    // configuration, so a value of "4" gives an error entry while "2" or "3" is
                    // skipped.
                    var state = Convert.ToInt32(value) == 4;

                    if (!state) continue;
                    // The service name fills the format's placeholder, and the message is written
                    // to the log before being returned in the list.
                    var message = string.Format(CommonStrings.PREREQUISITE_ERROR_SERVICE_DISABLED, service);
                    Logger.AppendToLog($"ERROR: {message}");
                    var messageType = MessageTypeEnum.Error;
                    var messageEntity = new ValidationMessageEntity
                    {
                        MessageType = messageType,
                        Message = message
                    };
                    validationMessages.Add(messageEntity);
                }
                catch
                {
                    // ignored
                }
            }

            return validationMessages;
        }

        private List<ValidationMessageEntity> CreateRiskyProcessMessages(List<string> riskyProcesses)
        {
            var validationMessages = new List<ValidationMessageEntity>();
            // Each running process collected gives exactly one entry, in the order it was added to
            // the list.
            foreach (var process in riskyProcesses)
            {
                var messageType = MessageTypeEnum.Error;
                var message = string.Format(CommonStrings.PREREQUISITE_WARNING_PROCESSES, process);
                var messageEntity = new ValidationMessageEntity
                {
                    MessageType = messageType,
                    Message = message
                };
                validationMessages.Add(messageEntity);
            }
            return validationMessages;
        }
    }


    /// <summary>
    /// Pairs a severity with display text; the validator sets both on every entry it creates.
    /// </summary>
    public class ValidationMessageEntity
    {
        public MessageTypeEnum MessageType { get; set; }
        public string Message { get; set; }
    }
}
