/*
 * Manifest entry naming a service, with flags for whether to stop it and whether to start it.
 */
namespace Garvovex.Installer.Domain.Entity
{
    public class ServiceEntity
    {
        public string Name { get; set; }

        public bool Stop { get; set; }

        public bool Start { get; set; }
    }
}
