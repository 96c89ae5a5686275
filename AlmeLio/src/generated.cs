#pragma warning disable 1591

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class configurationDirectory {
    
    private string entryField;
    
    private bool enableManagementField;
    
    private long maxSizeField;
    
    private long maxAgeField;
    
    private int idField;
    
    private bool deleteToRecycleBinField;
    
    private string archiveDirectoryField;
    
    private string archiveDirectoryNewField;
    
    private string archiveGrabsDirectoryField;
    
    private bool archiveThumbnailsField;
    
    private bool defaultField;
    
    private string remoteComputerNameField;
    
    private string usernameField;
    
    private string passwordField;
    
    private bool archiveInDatabaseField;
    
    private int archiveExpiresField;

    public configurationDirectory() {
        this.entryField = "NotSet";
        this.enableManagementField = false;
        this.maxSizeField = ((long)(200));
        this.maxAgeField = ((long)(0));
        this.idField = 0;
        this.deleteToRecycleBinField = false;
        this.archiveDirectoryField = "";
        this.archiveGrabsDirectoryField = "";
        this.archiveThumbnailsField = false;
        this.defaultField = false;
        this.remoteComputerNameField = "";
        this.usernameField = "";
        this.passwordField = "";
        this.archiveInDatabaseField = false;
        this.archiveExpiresField = 0;
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("NotSet")]
    public string Entry {
        get {
            return this.entryField;
        }
        set {
            this.entryField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool EnableManagement {
        get {
            return this.enableManagementField;
        }
        set {
            this.enableManagementField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(typeof(long), "200")]
    public long MaxSize {
        get {
            return this.maxSizeField;
        }
        set {
            this.maxSizeField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(typeof(long), "0")]
    public long MaxAge {
        get {
            return this.maxAgeField;
        }
        set {
            this.maxAgeField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(0)]
    public int ID {
        get {
            return this.idField;
        }
        set {
            this.idField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool DeleteToRecycleBin {
        get {
            return this.deleteToRecycleBinField;
        }
        set {
            this.deleteToRecycleBinField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string ArchiveDirectory {
        get {
            return this.archiveDirectoryField;
        }
        set {
            this.archiveDirectoryField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string ArchiveDirectoryNew {
        get {
            return this.archiveDirectoryNewField;
        }
        set {
            this.archiveDirectoryNewField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string ArchiveGrabsDirectory {
        get {
            return this.archiveGrabsDirectoryField;
        }
        set {
            this.archiveGrabsDirectoryField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool ArchiveThumbnails {
        get {
            return this.archiveThumbnailsField;
        }
        set {
            this.archiveThumbnailsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool Default {
        get {
            return this.defaultField;
        }
        set {
            this.defaultField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string RemoteComputerName {
        get {
            return this.remoteComputerNameField;
        }
        set {
            this.remoteComputerNameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string Username {
        get {
            return this.usernameField;
        }
        set {
            this.usernameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string Password {
        get {
            return this.passwordField;
        }
        set {
            this.passwordField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool ArchiveInDatabase {
        get {
            return this.archiveInDatabaseField;
        }
        set {
            this.archiveInDatabaseField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(0)]
    public int ArchiveExpires {
        get {
            return this.archiveExpiresField;
        }
        set {
            this.archiveExpiresField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class configurationUser {
    
    private string identField;
    
    private string usernameField;
    
    private string passwordField;
    
    private string groupsField;
    
    private bool pTZField;
    
    private bool readOnlyField;
    
    private bool ownViewsField;
    
    private bool isAdminField;
    
    private bool downloadsField;
    
    private bool controlsField;
    
    private bool contentField;
    
    private bool audioField;
    
    private bool talkField;
    
    private bool isLDAPField;
    
    private string uniqueIDField;
    
    public configurationUser() {
        this.identField = "";
        this.usernameField = "";
        this.passwordField = "";
        this.groupsField = "";
        this.pTZField = true;
        this.readOnlyField = false;
        this.ownViewsField = true;
        this.isAdminField = false;
        this.downloadsField = true;
        this.controlsField = true;
        this.contentField = true;
        this.audioField = true;
        this.talkField = true;
        this.isLDAPField = false;
        this.uniqueIDField = "";
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string ident {
        get {
            return this.identField;
        }
        set {
            this.identField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string username {
        get {
            return this.usernameField;
        }
        set {
            this.usernameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string password {
        get {
            return this.passwordField;
        }
        set {
            this.passwordField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string groups {
        get {
            return this.groupsField;
        }
        set {
            this.groupsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool PTZ {
        get {
            return this.pTZField;
        }
        set {
            this.pTZField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool readOnly {
        get {
            return this.readOnlyField;
        }
        set {
            this.readOnlyField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool ownViews {
        get {
            return this.ownViewsField;
        }
        set {
            this.ownViewsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool isAdmin {
        get {
            return this.isAdminField;
        }
        set {
            this.isAdminField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool downloads {
        get {
            return this.downloadsField;
        }
        set {
            this.downloadsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool controls {
        get {
            return this.controlsField;
        }
        set {
            this.controlsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool content {
        get {
            return this.contentField;
        }
        set {
            this.contentField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool audio {
        get {
            return this.audioField;
        }
        set {
            this.audioField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool talk {
        get {
            return this.talkField;
        }
        set {
            this.talkField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool isLDAP {
        get {
            return this.isLDAPField;
        }
        set {
            this.isLDAPField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string uniqueID {
        get {
            return this.uniqueIDField;
        }
        set {
            this.uniqueIDField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class configurationLDAP {
    
    private configurationLDAPGroup[] groupField;
    
    private bool enableField;
    
    private string serverAddressField;
    
    private int portField;
    
    private bool useSSLField;
    
    private bool isActiveDirectoryField;
    
    private string domainComponentsField;
    
    private int protocolVersionField;
    
    private string commonNameField;
    
    private bool useBasicField;
    
    public configurationLDAP() {
        this.enableField = false;
        this.serverAddressField = "";
        this.portField = 389;
        this.useSSLField = true;
        this.isActiveDirectoryField = false;
        this.domainComponentsField = "";
        this.protocolVersionField = 3;
        this.commonNameField = "sAMAccountName";
        this.useBasicField = true;
    }
    
    [System.Xml.Serialization.XmlElementAttribute("Group")]
    public configurationLDAPGroup[] Group {
        get {
            return this.groupField;
        }
        set {
            this.groupField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool Enable {
        get {
            return this.enableField;
        }
        set {
            this.enableField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string ServerAddress {
        get {
            return this.serverAddressField;
        }
        set {
            this.serverAddressField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(389)]
    public int Port {
        get {
            return this.portField;
        }
        set {
            this.portField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool UseSSL {
        get {
            return this.useSSLField;
        }
        set {
            this.useSSLField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool IsActiveDirectory {
        get {
            return this.isActiveDirectoryField;
        }
        set {
            this.isActiveDirectoryField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string DomainComponents {
        get {
            return this.domainComponentsField;
        }
        set {
            this.domainComponentsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(3)]
    public int ProtocolVersion {
        get {
            return this.protocolVersionField;
        }
        set {
            this.protocolVersionField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("sAMAccountName")]
    public string CommonName {
        get {
            return this.commonNameField;
        }
        set {
            this.commonNameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool UseBasic {
        get {
            return this.useBasicField;
        }
        set {
            this.useBasicField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class configurationLDAPGroup {
    
    private string cNGroupField;
    
    private string groupsField;
    
    private bool adminField;
    
    private bool pTZField;
    
    private bool readOnlyField;
    
    private bool ownViewsField;
    
    private bool downloadsField;
    
    private bool audioField;
    
    private bool talkField;
    
    private bool controlsField;
    
    private bool contentField;
    
    private string identField;
    
    public configurationLDAPGroup() {
        this.cNGroupField = "";
        this.groupsField = "";
        this.adminField = false;
        this.pTZField = true;
        this.readOnlyField = true;
        this.ownViewsField = true;
        this.downloadsField = true;
        this.audioField = true;
        this.talkField = true;
        this.controlsField = false;
        this.contentField = true;
        this.identField = "";
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string CNGroup {
        get {
            return this.cNGroupField;
        }
        set {
            this.cNGroupField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string Groups {
        get {
            return this.groupsField;
        }
        set {
            this.groupsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool Admin {
        get {
            return this.adminField;
        }
        set {
            this.adminField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool PTZ {
        get {
            return this.pTZField;
        }
        set {
            this.pTZField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool ReadOnly {
        get {
            return this.readOnlyField;
        }
        set {
            this.readOnlyField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool OwnViews {
        get {
            return this.ownViewsField;
        }
        set {
            this.ownViewsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool Downloads {
        get {
            return this.downloadsField;
        }
        set {
            this.downloadsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool Audio {
        get {
            return this.audioField;
        }
        set {
            this.audioField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool Talk {
        get {
            return this.talkField;
        }
        set {
            this.talkField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(false)]
    public bool Controls {
        get {
            return this.controlsField;
        }
        set {
            this.controlsField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute(true)]
    public bool Content {
        get {
            return this.contentField;
        }
        set {
            this.contentField = value;
        }
    }
    
    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string ident {
        get {
            return this.identField;
        }
        set {
            this.identField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class Files {
    
    private FilesFile[] fileField;
    
    [System.Xml.Serialization.XmlElementAttribute("File")]
    public FilesFile[] File {
        get {
            return this.fileField;
        }
        set {
            this.fileField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class layouts {
    
    private layoutsLayout[] itemsField;
    
    [System.Xml.Serialization.XmlElementAttribute("layout")]
    public layoutsLayout[] Items {
        get {
            return this.itemsField;
        }
        set {
            this.itemsField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class objectsUserSettings {
    
    private objectsUserSettingsEntry[] entriesField;
    
    [System.Xml.Serialization.XmlArrayItemAttribute("entry", IsNullable=false)]
    public objectsUserSettingsEntry[] entries {
        get {
            return this.entriesField;
        }
        set {
            this.entriesField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class objectsUserSettingsEntry {
    
    private string useridentField;
    
    private string viewsField;
    
    private string plansField;
    
    private string filtersField;
    
    private string keyMapField;
    
    public objectsUserSettingsEntry() {
        this.viewsField = "[]";
        this.plansField = "[]";
        this.filtersField = "[]";
        this.keyMapField = "[]";
    }
    
    public string userident {
        get {
            return this.useridentField;
        }
        set {
            this.useridentField = value;
        }
    }
    
    public string Views {
        get {
            return this.viewsField;
        }
        set {
            this.viewsField = value;
        }
    }
    
    public string Plans {
        get {
            return this.plansField;
        }
        set {
            this.plansField = value;
        }
    }
    
    public string Filters {
        get {
            return this.filtersField;
        }
        set {
            this.filtersField = value;
        }
    }
    
    public string KeyMap {
        get {
            return this.keyMapField;
        }
        set {
            this.keyMapField = value;
        }
    }
}

[System.Serializable()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
[System.ComponentModel.DesignerCategoryAttribute("code")]
public class objectsUserViews {
    
    private objectsUserViewsEntry[] entriesField;
    
    [System.Xml.Serialization.XmlArrayItemAttribute("entry", IsNullable=false)]
    public objectsUserViewsEntry[] entries {
        get {
            return this.entriesField;
        }
        set {
            this.entriesField = value;
        }
    }
}
#pragma warning restore 1591
