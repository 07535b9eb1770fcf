// Stand-in for the engineering host's CPU server features: the OPC UA server (OpcUaProvider of the PLC software,
// OpcUaUserManagement of the CPU item), the web server (user management, user-defined web pages that generate
// web DBs, the CPU item's web server attributes), writing attributes (SetAttribute) and password hashes.
// Which CPU has which feature is the catalog's `features` field (HW/HardwareCatalog.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.OpcUa;

namespace Siemens.Engineering
{
    public abstract partial class EngineeringObject
    {
        /// <summary>Writes an attribute (a public simple property with a public setter), then records the change.</summary>
        public virtual void SetAttribute(string name, object value)
        {
            var property = GetType().GetProperties().FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
            if (property == null || GetAttributeInfos().All(info => info.Name != name)) throw new EngineeringNotSupportedException("The attribute '" + name + "' is not supported by " + GetType().Name + ".");
            if (property.GetSetMethod() == null) throw new EngineeringNotSupportedException("The attribute '" + name + "' of " + GetType().Name + " is read-only.");
            var type = property.PropertyType;
            try
            {
                property.SetValue(this, value == null || type.IsInstanceOfType(value) ? value : type.IsEnum ? Enum.Parse(type, value.ToString(), true) : Convert.ChangeType(value, type), null);
            }
            catch (System.Reflection.TargetInvocationException error)
            {
                throw error.InnerException;
            }
            Changed();
        }
    }

    /// <summary>Passwords are kept as salted hashes only.</summary>
    internal static class Secret
    {
        internal static string Hash(SecureString password, string salt)
        {
            if (password == null || password.Length == 0) throw new ArgumentException("A password is required.");
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "\n" + Marshal.PtrToStringUni(pointer))));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}

namespace Siemens.Engineering.HW
{
    public sealed partial class DeviceItem
    {
        private bool webserverActivate;
        private bool webserverHttpsOnly;

        /// <summary>Called for every created device item after EquipSoftware: a CPU gets the server features its catalog line names.</summary>
        internal void EquipFeatures()
        {
            if (Kind != "CPU") return;
            var features = HardwareCatalog.Entry(TypeIdentifier).List("features");
            var software = (PlcSoftware)GetService<SoftwareContainer>().Software;
            if (features.Contains("opcua"))
            {
                Services.Add(Own(new OpcUaUserManagement()));
                software.Services.Add(software.Own(new OpcUaProvider(software.Name)));
            }
            if (features.Contains("webserver")) Services.Add(Own(new WebserverUserManagement()));
            if (features.Contains("simpleweb")) Services.Add(Own(new SimpleWebserverUserManagement()));
            if (features.Contains("webpages")) Services.Add(Own(new WebserverUserDefinedPages()));
            if (features.Contains("safety")) software.EquipSafety();
        }

        private bool HasWebserver => GetService<WebserverUserManagement>() != null || GetService<SimpleWebserverUserManagement>() != null;

        public bool WebserverActivate
        {
            get => webserverActivate;
            set => webserverActivate = WebserverSetting(value);
        }

        public bool WebserverHttpsOnly
        {
            get => webserverHttpsOnly;
            set => webserverHttpsOnly = WebserverSetting(value);
        }

        private bool WebserverSetting(bool value) => HasWebserver ? value : throw new EngineeringNotSupportedException("The device item '" + Name + "' has no web server.");
    }

    [Flags]
    public enum WebserverUserPermissions
    {
        None = 0,
        ReadTag = 1,
        ModifyTag = 2,
        DoDiagnosis = 4,
        OpenUserDefinedWebPages = 8,
    }
}

namespace Siemens.Engineering.HW.Features
{
    [Serializable]
    public sealed partial class OpcUaUserManagement : EngineeringObject
    {
        internal List<OpcUaUser> users = new List<OpcUaUser>();

        public OpcUaUserComposition OpcUaUsers => new OpcUaUserComposition(this, users);
    }

    public sealed class OpcUaUserComposition : Composition<OpcUaUser>
    {
        internal OpcUaUserComposition(EngineeringObject owner, List<OpcUaUser> items) : base(owner, items)
        {
        }

        public OpcUaUser Create(string userName, SecureString password)
        {
            UserNames.Refuse(userName, Items.Select(user => user.UserName));
            return Add(new OpcUaUser { UserName = userName, passwordHash = Secret.Hash(password, userName) });
        }
    }

    [Serializable]
    public sealed partial class OpcUaUser : EngineeringObject
    {
        internal string passwordHash;

        public string UserName { get; internal set; }
    }

    internal static class UserNames
    {
        internal static void Refuse(string name, IEnumerable<string> taken)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Trim() != name) throw new ArgumentException("Invalid user name '" + name + "'.");
            if (taken.Any(other => string.Equals(other, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A user named '" + name + "' already exists.");
        }
    }

    /// <summary>The full web server user management: users with their permissions.</summary>
    [Serializable]
    public sealed partial class WebserverUserManagement : EngineeringObject
    {
        internal List<WebserverUser> users = new List<WebserverUser>();

        public WebserverUserComposition WebserverUsers => new WebserverUserComposition(this, users);
    }

    /// <summary>The simple variant (compact CPUs): its users are listed, not created through the API.</summary>
    [Serializable]
    public sealed partial class SimpleWebserverUserManagement : EngineeringObject
    {
        internal List<WebserverUser> users = new List<WebserverUser>();

        public IList<WebserverUser> WebserverUsers => users.AsReadOnly();
    }

    public sealed class WebserverUserComposition : Composition<WebserverUser>
    {
        internal WebserverUserComposition(EngineeringObject owner, List<WebserverUser> items) : base(owner, items)
        {
        }

        public WebserverUser Create(string name, WebserverUserPermissions permissions, SecureString password)
        {
            UserNames.Refuse(name, Items.Select(user => user.Name));
            return Add(new WebserverUser { Name = name, Permissions = permissions, passwordHash = Secret.Hash(password, name) });
        }
    }

    [Serializable]
    public sealed partial class WebserverUser : EngineeringObject
    {
        internal string passwordHash;

        public string Name { get; internal set; }

        public WebserverUserPermissions Permissions { get; internal set; }
    }

    public enum WebDBGenerateOptions
    {
        None,
        Override,
    }

    /// <summary>
    /// User-defined web pages: GenerateBlocks turns an HTML folder into web DBs of the CPU's program, the data block
    /// "&lt;application&gt;_Control" (default page, files) and "&lt;application&gt;_Fragments" (one byte array per file).
    /// </summary>
    [Serializable]
    public sealed partial class WebserverUserDefinedPages : EngineeringObject
    {
        public void GenerateBlocks(DirectoryInfo htmlDirectory, FileInfo defaultPage, string applicationName, WebDBGenerateOptions options)
        {
            var item = (DeviceItem)Owner;
            if (!item.WebserverActivate) throw new InvalidOperationException("The web server of '" + item.Name + "' is not activated (WebserverActivate).");
            if (string.IsNullOrWhiteSpace(applicationName)) throw new ArgumentException("An application name is required.");
            if (!htmlDirectory.Exists) throw new DirectoryNotFoundException("The directory does not exist: " + htmlDirectory.FullName);
            var root = htmlDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!defaultPage.Exists || !defaultPage.FullName.StartsWith(root)) throw new FileNotFoundException("The default page is not a file inside " + root + ": " + defaultPage.FullName);
            var software = (PlcSoftware)item.GetService<SoftwareContainer>().Software;
            var names = new[] { applicationName + "_Control", applicationName + "_Fragments" };
            var existing = software.BlockGroup.blocks.Where(block => names.Any(name => PlcSoftware.SameName(name, block.Name))).ToList();
            if (existing.Count > 0 && options != WebDBGenerateOptions.Override) throw new InvalidOperationException("The web DBs of '" + applicationName + "' already exist; generate with Override to replace them.");
            software.BlockGroup.blocks.RemoveAll(existing.Contains);
            var files = htmlDirectory.GetFiles("*", SearchOption.AllDirectories).OrderBy(file => file.FullName, StringComparer.Ordinal).ToList();
            var control = software.BlockGroup.Blocks.Insert(new GlobalDB(), names[0], true, 0);
            control.members.Add(new PlcBlockMember { Section = "Static", Name = "DefaultPage", DataTypeName = "String", StartValue = "'" + defaultPage.FullName.Substring(root.Length) + "'" });
            control.members.Add(new PlcBlockMember { Section = "Static", Name = "FileCount", DataTypeName = "Int", StartValue = files.Count.ToString() });
            var fragments = software.BlockGroup.Blocks.Insert(new GlobalDB(), names[1], true, 0);
            foreach (var file in files)
            {
                // Each file becomes only a byte-array member sized to the file, with no start
                // value, so the page contents are not stored; web DBs generated through TIA Portal
                // Openness carry the files' data.
                fragments.members.Add(new PlcBlockMember { Section = "Static", Name = file.FullName.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'), DataTypeName = "Array[0.." + (file.Length - 1) + "] of Byte" });
            }
            fragments.Changed();
        }
    }
}

namespace Siemens.Engineering.SW.OpcUa
{
    /// <summary>Service of the PLC software of a CPU with an OPC UA server.</summary>
    [Serializable]
    public sealed partial class OpcUaProvider : EngineeringObject
    {
        private int port = 4840;

        internal OpcUaProvider(string applicationName)
        {
            ApplicationName = applicationName;
            CommunicationGroup = Own(new OpcUaCommunicationGroup());
        }

        public bool ServerEnabled { get; set; }

        public string ApplicationName { get; set; }

        public int Port
        {
            get => port;
            set => port = value >= 1 && value <= 65535 ? value : throw new ArgumentException("The port " + value + " is outside 1-65535.");
        }

        public OpcUaCommunicationGroup CommunicationGroup { get; private set; }
    }

    [Serializable]
    public sealed partial class OpcUaCommunicationGroup : EngineeringObject
    {
        internal OpcUaCommunicationGroup()
        {
            ServerInterfaceGroup = Own(new ServerInterfaceGroup());
        }

        public ServerInterfaceGroup ServerInterfaceGroup { get; private set; }
    }

    [Serializable]
    public sealed partial class ServerInterfaceGroup : EngineeringObject
    {
        internal List<ServerInterface> interfaces = new List<ServerInterface>();

        public ServerInterfaceComposition ServerInterfaces => new ServerInterfaceComposition(this, interfaces);
    }

    public sealed class ServerInterfaceComposition : Composition<ServerInterface>
    {
        internal ServerInterfaceComposition(EngineeringObject owner, List<ServerInterface> items) : base(owner, items)
        {
        }

        public ServerInterface Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A server interface needs a name.");
            if (Items.Any(other => PlcSoftware.SameName(other.Name, name))) throw new InvalidOperationException("A server interface named '" + name + "' already exists.");
            return Add(new ServerInterface { Name = name, Enabled = true, Author = Environment.UserName, Comment = string.Empty });
        }
    }

    [Serializable]
    public sealed partial class ServerInterface : EngineeringObject
    {
        public string Name { get; internal set; }

        public bool Enabled { get; set; }

        public string Author { get; set; }

        public string Comment { get; set; }
    }
}
