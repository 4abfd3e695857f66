/*
 * Checks the machine before installation and turns each problem into a ValidationMessageEntity
 * carrying a message type and localized text. DetectRiskyProcesses asks the system dependency
 * manager about a fixed set of process names and formats one message per running process.
 * DoServiceStateValidation reads each named service's Start value through the registry manager and
 * reports the disabled ones. Both return a new list, empty when nothing is found, of the type
 * RaiseUpdatePrerequisites accepts.
 */
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Garvovex.Installer.Utility.Prerequisite
{
    public class ValidationMessageEntity
    {
        public MessageTypeEnum MessageType { get; set; }

        public string Message { get; set; }
    }

    public class PrerequisiteValidator : IPrerequisiteValidator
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
            // Keys are the names passed to IsProcessRunning, and values are the localized display
            // names that go into the messages, so a new entry needs both a process name and a
            // CommonStrings text.
            var riskyProcesses = new Dictionary<string, string>
            {
                {
                    "procexp64", CommonStrings.procexp64
                },
                {
                    "mmc", CommonStrings.mmc
                },
                {
                    "Taskmgr", CommonStrings.Taskmgr
                }
            };

            var runningProcesses = new List<string>();
            foreach (var process in riskyProcesses.Keys)
            {
                var detected = _systemDependencyManager.IsProcessRunning(process);
                if (!detected)
                {
                    continue;
                }

                var displayName = riskyProcesses[process];
                runningProcesses.Add(displayName);
            }


            // Only display names of running processes are passed on, in the order the dictionary
            // enumerates them; with none running, the result is an empty list.
            return CreateRiskyProcessMessages(runningProcesses);
        }

        public List<ValidationMessageEntity> DoServiceStateValidation(List<string> services)
        {
            List<ValidationMessageEntity> validationMessages = new List<ValidationMessageEntity> (); 
            foreach (var service in services)
            {
                // An exception from the read or the conversion for one service is swallowed
                // without logging, and the loop moves on to the next service.
                try
                {
                    // ReadValue yields an empty string for a missing or unreadable key or Start
                    // value. Convert.ToInt32 of an empty string throws FormatException, so such a
                    // service produces no message.
                    string regKeyStartMode = _registryManager.ReadValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + service, "Start");
                    
                    if (Convert.ToInt32(regKeyStartMode) != 4) // The registry key is the ones set by QMC: Manual = 3, Disabled = 4, Automatic = 2
                    {
                        continue;
                    }

                    string message = string.Format(CommonStrings.PREREQUISITE_ERROR_SERVICE_DISABLED, service);
                    Logger.AppendToLog("ERROR: " + message);

                    validationMessages.Add(new ValidationMessageEntity() { MessageType = MessageTypeEnum.Error, Message = message });

                }
                catch
                {
                }
            }

            return validationMessages;
        }

        private List<ValidationMessageEntity> CreateRiskyProcessMessages(List<string> riskyProcesses)
        {
            var validationMessages = new List<ValidationMessageEntity>();

            foreach (var process in riskyProcesses)
            {
                string message = string.Format(CommonStrings.PREREQUISITE_WARNING_PROCESSES, process);
                validationMessages.Add(new ValidationMessageEntity { MessageType = MessageTypeEnum.Error, Message = message });
            }

            return validationMessages;
        }
    }
}
