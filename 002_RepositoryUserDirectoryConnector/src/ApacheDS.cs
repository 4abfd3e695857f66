using Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP
{
    /// <summary>
    /// The ApacheDS Connector is based on the Generic LDAP Connector.
    /// </summary>
    public class ApacheDs : GenericLDAP
    {
        /// <summary>
        /// Preset defaults for the ApacheDS schema; uid as account and cn as full name.
        /// </summary>
        public ApacheDs()
        {
            NodeTypeUser.Value = "inetOrgPerson";
            NodeTypeGroup.Value = "groupOfNames";
            NodeAccountName.Value = "uid";
            NodeFullName.Value = "cn";

            NodeMember.Value = "member";
            // Empty memberOf, so membership has to come from the groups' member attribute instead.
            NodeMemberOf.Value = "";

            PageSize.Value = "1000";
        }

        // Connected User Directory dialog name 
        public override string UserDirectoryTypeLocalizedName => QRS.repository_userdirectoryconnectors_apache_ds_userdirectorytype;
    }
}
