/*
 * A plain data holder for a RADIUS user: an identifier, user name, password and a public attribute
 * collection, with properties that read and write the backing fields as given.
 */
using System;

namespace Pridavex.AuthAnvilOnDemand.AARadius
{
    public class RadiusUser
    {
        // Attributes
        private Guid id;
        private string username;
        private string password;
        
        // Lists
        public RadiusAttributeCollection Attributes;

        /// <summary>
        /// Starts with Guid.Empty, empty strings rather than null, and an empty attribute
        /// collection.
        /// </summary>
        public RadiusUser()
        {
            this.id = Guid.Empty;
            this.username = "";
            this.password = "";

            this.Attributes = new RadiusAttributeCollection();
        }

        public Guid Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string UserName
        {
            get { return this.username; }
            set { this.username = value; }
        }

        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }
    }
}
