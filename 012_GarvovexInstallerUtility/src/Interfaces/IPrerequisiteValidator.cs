/*
 * Checks for risky running processes and for the state of named services, returning validation
 * messages.
 */
using System.Collections.Generic;
using System.ServiceProcess;

using Garvovex.Installer.Utility.Prerequisite;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IPrerequisiteValidator
    {
        List<ValidationMessageEntity> DetectRiskyProcesses();
        List<ValidationMessageEntity> DoServiceStateValidation(List<string> services);
    }
}
