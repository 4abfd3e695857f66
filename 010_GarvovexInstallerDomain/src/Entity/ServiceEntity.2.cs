/*
 * Names a service to stop; Start is overwritten with its running state.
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
