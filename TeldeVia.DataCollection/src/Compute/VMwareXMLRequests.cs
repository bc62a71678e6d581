/*
 * Holds SOAP request bodies for the vSphere Web Services API (urn:vim25) and its vSAN extension
 * (urn:vsan) as public static strings with numbered placeholders, grouped by the object type they
 * ask about. Most are RetrievePropertiesEx calls that keep one slot meaning across templates: {0}
 * fills the body's wsu:Id after "Id-", {1} is the PropertyCollector reference and {2}, where
 * present, is the Folder the walk starts from. The login, logout, task and datastore-search bodies
 * number their slots from {0} with their own meanings. The vSAN bodies use {7} for versionId and
 * {8} for the cluster, and the performance bodies use {3} to {5}. A session starts with the login
 * body and ends with the logout body. Between them, paged results are continued with the token
 * body, and started tasks are polled with the task-info body.
 */
namespace TeldeVia.DataCollection.Compute;
/* Dev notes
 * for requesting actions, use requestTaskInfo to find out if action completed
 * */
public class VMwareXMLRequests
{
    /// <summary>
    /// Empty instance constructor. Every other member is a static string, so reading a template
    /// needs no instance. Because the fields are public, static and not readonly, any code can
    /// assign a new string to one, and every later reader in the process then sees that
    /// replacement.
    /// </summary>
    public VMwareXMLRequests()
    {

    }

    #region version 2

    /// <summary>
    /// Login body sent to the SessionManager: {0} is the namespace put on Login, {1} the
    /// SessionManager reference, {2} the user name and {3} the password. Unlike the other
    /// templates, it writes no s: prefix. The envelope namespace is the default there, and Login
    /// redefines the default as {0}, so _this, userName and password all inherit {0}. {0} therefore
    /// has to be the API namespace (urn:vim25 in every other body here), or the children are not in
    /// the namespace the operation expects. Values are inserted as raw text, so any markup
    /// characters in them become part of the XML.
    /// </summary>
    public static string requestAuthenticate =
        @"
            <Envelope xmlns='http://schemas.xmlsoap.org/soap/envelope/'>
                <Body>
                    <Login xmlns='{0}'>
                        <_this type='SessionManager'>{1}</_this>
                        <userName>{2}</userName>
                        <password>{3}</password>
                    </Login>
                </Body>
            </Envelope>";

    /// <summary>
    /// Logout body for the same SessionManager: {0} is the namespace that Logout and its _this
    /// child inherit, and {1} is the SessionManager reference. It uses the same slot numbers as
    /// requestAuthenticate, so the first two values passed at login can be reused here. The session
    /// ended is the one the request is sent under. This template carries no session or user data
    /// itself, so that pairing comes from whatever the caller attaches to the call.
    /// </summary>
    public static string requestLogOff =
          @"  
        <Envelope xmlns='http://schemas.xmlsoap.org/soap/envelope/'>  
            <Body>  
                <Logout xmlns='{0}'>  
                    <_this type='SessionManager'>{1}</_this>  
                </Logout>  
            </Body>  
        </Envelope>";

    #region tasks

    /// <summary>
    /// Reads four properties of one Task through RetrievePropertiesEx: {0} is the PropertyCollector
    /// and {1} the Task reference. These slots are one lower than in the folder-walk templates,
    /// where the collector sits in {1}, so an argument list built for those does not fit here.
    /// info.state tells queued, running, success or error. info.error carries the fault when the
    /// state is error, and info.result carries the output, for example the search results of a
    /// datastore browse. info.cancelable says whether requestCancelTask is allowed. Polling means
    /// resending this body until the state is success or error.
    /// </summary>
    public static string requestTaskInfo =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{0}</_this>
                        <specSet>
                            <propSet>
                                <type>Task</type>
                                <pathSet>info.cancelable</pathSet>
                                <pathSet>info.state</pathSet>
                                <pathSet>info.error</pathSet>
                                <pathSet>info.result</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Task"">{1}</obj>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Asks the server to cancel the Task whose reference goes in {0}; it is the only slot. The
    /// call only requests cancellation, so the task's final state still has to be read with
    /// requestTaskInfo, which also reports through info.cancelable whether cancelling is allowed.
    /// It carries no wsu:Id and no Security header, like the task-info body, so the slot numbering
    /// is independent of the RetrievePropertiesEx templates.
    /// </summary>
    public static string requestCancelTask =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <CancelTask xmlns=""urn:vim25"">
                        <_this type=""Task"">{0}</_this>
                    </CancelTask>
                </s:Body>
            </s:Envelope>";

    #endregion

    #region datastore files

    /// <summary>
    /// Starts SearchDatastoreSubFolders_Task on a HostDatastoreBrowser: {0} is the browser
    /// reference, which the Datastore property browser in requestDatastore returns, and {1} is the
    /// datastore path to start from. The subfolder variant searches below that path as well as in
    /// it. The details flags ask for type, size, modification time and owner of each file found.
    /// The call answers with a Task reference, not with files; the files arrive in info.result once
    /// requestTaskInfo reports success. No matchPattern or query is set, so which files match rests
    /// on the server's defaults.
    /// </summary>
    public static string requestDatastoreSubFoldersTask =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <SearchDatastoreSubFolders_Task xmlns=""urn:vim25"">
                        <_this type=""HostDatastoreBrowser"">{0}</_this>
                        <datastorePath>{1}</datastorePath>
                        <searchSpec>
                            <details>
                                <fileType>true</fileType>
                                <fileSize>true</fileSize>
                                <modification>true</modification>
                                <fileOwner>true</fileOwner>
                            </details>
                        </searchSpec>
                    </SearchDatastoreSubFolders_Task>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same body as requestDatastoreSubFoldersTask except that it calls SearchDatastore_Task, which
    /// searches only the folder named by the path in {1} and not its subfolders. {0} is again the
    /// HostDatastoreBrowser reference. The same four detail flags are set. The call returns a Task,
    /// so results are read from info.result through requestTaskInfo after the state reaches
    /// success. Any change to the detail flags here has to be mirrored in the subfolder variant if
    /// both are expected to return the same fields.
    /// </summary>
    public static string requestDatastoreFolderTask =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <SearchDatastore_Task xmlns=""urn:vim25"">
                        <_this type=""HostDatastoreBrowser"">{0}</_this>
                        <datastorePath>{1}</datastorePath>
                        <searchSpec>
                            <details>
                                <fileType>true</fileType>
                                <fileSize>true</fileSize>
                                <modification>true</modification>
                                <fileOwner>true</fileOwner>
                            </details>
                        </searchSpec>
                    </SearchDatastore_Task>
                </s:Body>
            </s:Envelope>";

    #endregion

    #region virtualmachine

    /// <summary>
    /// Fetches the next page of a RetrievePropertiesEx result: {0} is the body Id, {1} the same
    /// PropertyCollector used for the first call and {2} the token the previous page returned. Here
    /// {2} is a token, not a Folder as in the walk templates. A page that carries a token means
    /// more objects remain, and each continued page may carry a new token, so the caller repeats
    /// this call until a page comes back without one. For example, 250 objects fetched with
    /// maxObjects 100 take at least three calls: the first call and two continuations.
    /// </summary>
    public static string requestContinueRetrievePropertiesEx =
            @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <ContinueRetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <token>{2}</token>
                    </ContinueRetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Walks from the Folder in {2} and returns only the name of each HostSystem it reaches.
    /// traverseChild follows Folder.childEntity and names itself in its own selectSet, so nested
    /// folders are entered to any depth. Its unnamed inner specs run on the objects that child step
    /// reaches. Datacenter.hostFolder leads into the host folder, which traverseChild then walks.
    /// ComputeResource.host and ClusterComputeResource.host lead to the hosts. The obj element
    /// declares {2} as a Folder, so it has to be a Folder reference. Its empty Security header is
    /// the same block most walk templates carry.
    /// </summary>
    public static string requestHostList =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>HostSystem</type>
                                <pathSet>name</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    #endregion

    #region hosts

    /// <summary>
    /// Same host walk as requestHostList, but each HostSystem returns
    /// configManager.vsanInternalSystem, the reference of its HostVsanInternalSystem. That type is
    /// what the _this element of the QueryPhysicalVsanDisks body expects. Note that the disks body
    /// reads it from slot {1}, not {0}. Hosts are reached through Datacenter.hostFolder, nested
    /// folders and the host lists of standalone and clustered compute resources. A host without
    /// that manager may return an empty value, so readers of the response should not assume every
    /// host has one.
    /// </summary>
    public static string requestVsanInternalSystemList =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>HostSystem</type>
                                <pathSet>configManager.vsanInternalSystem</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same host walk as requestHostList, but each HostSystem returns configManager.storageSystem,
    /// the reference of its host storage manager. The slots match the other walk templates: {0} for
    /// the body Id, {1} for the PropertyCollector and {2} for the starting Folder. Only that single
    /// property is asked for, so the response is small, and it pairs each host reference with its
    /// storage-system reference for any later per-host call that needs it.
    /// </summary>
    public static string requestHostStorageSystemList =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>HostSystem</type>
                                <pathSet>configManager.storageSystem</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    #endregion

    #region datastores

    /// <summary>
    /// Returns the info property of each Datastore reached from the Folder in {2}. The walk differs
    /// from the host walk: traverseChild follows Folder.childEntity recursively, and from each
    /// Datacenter an inner spec follows its datastore list directly rather than entering
    /// datastoreFolder. Datastores are therefore found even when they sit in nested datastore
    /// folders, because the datacenter's list holds them all. The string ends with a newline after
    /// the closing Envelope tag, which is whitespace after the root element and does not change the
    /// XML.
    /// </summary>
    public static string requestDatastoreList =
        @"
                <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>Datastore</type>
                                <pathSet>info</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>datastore</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>
";

    /// <summary>
    /// Every property of each StoragePod the walk reaches, which can be a large response. The
    /// placeholders are the same as in requestDatastoreList; the walk enters each datacenter's
    /// datastoreFolder and its subfolders.
    /// </summary>
    public static string requestDatastoreClusterList =
        @"
                <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>StoragePod</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>datastoreFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>
";

    /// <summary>
    /// Returns summary.config.name for every VirtualMachine reached from the Folder in {2}.
    /// VisitFolders follows Folder.childEntity and recurses on itself. DataCenterToVMFolder enters
    /// each datacenter's vmFolder. vAppToVM follows VirtualApp.vm, and vAppToVApp follows
    /// VirtualApp.resourcePool to nested vApps, recursing on itself and then applying vAppToVM.
    /// This lets machines inside vApps, not only those filed in folders, be listed. Spec names are
    /// resolved by the name elements, so renaming one means renaming every reference to it. The
    /// same walk appears in every VM template here.
    /// </summary>
    public static string requestVMList =
   @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>VirtualMachine</type>
                                <pathSet>summary.config.name</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>VisitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>VisitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>DataCenterToVMFolder</name>
                                        <type>Datacenter</type>
                                        <path>vmFolder</path>
                                        <selectSet>
                                            <name>VisitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVM</name>
                                        <type>VirtualApp</type>
                                        <path>vm</path>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVApp</name>
                                        <type>VirtualApp</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>vAppToVApp</name>
                                        </selectSet>
                                        <selectSet>
                                            <name>vAppToVM</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";
    #endregion

    #region virtual machine information

    /// <summary>
    /// Returns sixteen chosen properties of each Datastore, reached through the same
    /// Datacenter.datastore walk as requestDatastoreList. browser gives the HostDatastoreBrowser
    /// reference that the two datastore-search bodies take in {0}. host and vm list what mounts and
    /// uses the datastore. The summary fields are byte counts: for example, capacity 1000 GB with
    /// freeSpace 400 GB means 600 GB in use. uncommitted is space promised to thin disks beyond
    /// that. The string ends with a newline and indentation after the closing tag, which XML
    /// parsers treat as trailing whitespace.
    /// </summary>
    public static string requestDatastore =
        @"
                <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>Datastore</type>
                                <pathSet>browser</pathSet>
                                <pathSet>configIssue</pathSet>
                                <pathSet>configStatus</pathSet>
                                <pathSet>host</pathSet>
                                <pathSet>info</pathSet>
                                <pathSet>iormConfiguration</pathSet>
                                <pathSet>name</pathSet>
                                <pathSet>parent</pathSet>
                                <pathSet>summary.accessible</pathSet>
                                <pathSet>summary.capacity</pathSet>
                                <pathSet>summary.freeSpace</pathSet>
                                <pathSet>summary.uncommitted</pathSet>
                                <pathSet>summary.multipleHostAccess</pathSet>
                                <pathSet>summary.type</pathSet>
                                <pathSet>summary.url</pathSet>
                                <pathSet>vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>datastore</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>
            ";

    /// <summary>
    /// Same Datastore walk as requestDatastore, but with all set to true, so every property of
    /// every Datastore reached from {2} is returned. The response can therefore be much larger than
    /// with the explicit path list. Unlike requestDatastore, it has no Header element, and no
    /// maxObjects option is set, so page size is left to the server. A token can still come back
    /// and has to be followed with requestContinueRetrievePropertiesEx until no token remains.
    /// </summary>
    public static string requestDatastoreAll =
        @"
                <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>Datastore</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>datastore</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>
            ";

    /// <summary>
    /// Returns a fixed list of VirtualMachine properties over the VisitFolders walk from {2}. The
    /// list covers config, guest, layoutEx, resourceConfig, runtime, snapshot, storage and summary
    /// fields, including createDate and the quickStats counters. The options element is empty, so
    /// the server decides the page size. Any token it returns still has to be followed with
    /// requestContinueRetrievePropertiesEx. The path list is kept in step by hand with
    /// requestVirtualMachineVcenter and the two _65 templates, so adding or removing a property
    /// means editing each copy.
    /// </summary>
    public static string requestVirtualMachineESX =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>VirtualMachine</type>
                                <pathSet>config.bootOptions</pathSet>  
                                <pathSet>config.changeVersion</pathSet>  
                                <pathSet>configStatus</pathSet>  
                                <pathSet>config.cpuHotAddEnabled</pathSet>  
                                <pathSet>config.cpuHotRemoveEnabled</pathSet>  
                                <pathSet>config.createDate</pathSet>  
                                <pathSet>config.extraConfig</pathSet>  
                                <pathSet>config.files</pathSet>  
                                <pathSet>config.firmware</pathSet>  
                                <pathSet>config.hardware</pathSet>  
                                <pathSet>config.instanceUuid</pathSet>  
                                <pathSet>config.latencySensitivity</pathSet>  
                                <pathSet>config.managedBy</pathSet>  
                                <pathSet>config.memoryHotAddEnabled</pathSet>  
                                <pathSet>config.memoryReservationLockedToMax</pathSet>  
                                <pathSet>config.scheduledHardwareUpgradeInfo</pathSet>  
                                <pathSet>config.tools.syncTimeWithHost</pathSet>  
                                <pathSet>config.tools.toolsUpgradePolicy</pathSet>  
                                <pathSet>config.uuid</pathSet>  
                                <pathSet>config.version</pathSet>  
                                <pathSet>guest.appHeartbeatStatus</pathSet>  
                                <pathSet>guest.appState</pathSet>  
                                <pathSet>guest.disk</pathSet>  
                                <pathSet>guest.guestFullName</pathSet>  
                                <pathSet>guest.guestKernelCrashed</pathSet>  
                                <pathSet>guest.guestOperationsReady</pathSet>  
                                <pathSet>guest.guestState</pathSet>  
                                <pathSet>guest.guestStateChangeSupported</pathSet>  
                                <pathSet>guest.hostName</pathSet>  
                                <pathSet>guest.interactiveGuestOperationsReady</pathSet>  
                                <pathSet>guest.ipAddress</pathSet>  
                                <pathSet>guest.net</pathSet>  
                                <pathSet>guest.toolsStatus</pathSet>  
                                <pathSet>guest.toolsVersion</pathSet>  
                                <pathSet>layoutEx.file</pathSet>  
                                <pathSet>layoutEx.snapshot</pathSet>  
                                <pathSet>parent</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.shares</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.shares</pathSet>  
                                <pathSet>resourcePool</pathSet>  
                                <pathSet>runtime.consolidationNeeded</pathSet>  
                                <pathSet>runtime.minRequiredEVCModeKey</pathSet>  
                                <pathSet>snapshot.rootSnapshotList</pathSet>  
                                <pathSet>storage</pathSet>  
                                <pathSet>summary.config.annotation</pathSet>  
                                <pathSet>summary.config.guestFullName</pathSet>  
                                <pathSet>summary.config.installBootRequired</pathSet>  
                                <pathSet>summary.config.memorySizeMB</pathSet>  
                                <pathSet>summary.config.name</pathSet>  
                                <pathSet>summary.config.numCpu</pathSet>  
                                <pathSet>summary.config.numEthernetCards</pathSet>  
                                <pathSet>summary.config.numVirtualDisks</pathSet>  
                                <pathSet>summary.config.template</pathSet>  
                                <pathSet>summary.quickStats.balloonedMemory</pathSet>  
                                <pathSet>summary.quickStats.consumedOverheadMemory</pathSet>  
                                <pathSet>summary.quickStats.distributedCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.distributedMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.ftLatencyStatus</pathSet>  
                                <pathSet>summary.quickStats.ftLogBandwidth</pathSet>  
                                <pathSet>summary.quickStats.ftSecondaryLatency</pathSet>  
                                <pathSet>summary.quickStats.guestHeartbeatStatus</pathSet>  
                                <pathSet>summary.quickStats.guestMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.hostMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.overallCpuUsage</pathSet>  
                                <pathSet>summary.quickStats.privateMemory</pathSet>  
                                <pathSet>summary.quickStats.sharedMemory</pathSet>  
                                <pathSet>summary.quickStats.staticCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.staticMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.swappedMemory</pathSet>  
                                <pathSet>summary.runtime.bootTime</pathSet>  
                                <pathSet>summary.runtime.connectionState</pathSet>  
                                <pathSet>summary.runtime.dasVmProtection</pathSet>  
                                <pathSet>summary.runtime.faultToleranceState</pathSet>  
                                <pathSet>summary.runtime.host</pathSet>  
                                <pathSet>summary.runtime.maxCpuUsage</pathSet>  
                                <pathSet>summary.runtime.maxMemoryUsage</pathSet>  
                                <pathSet>summary.runtime.powerState</pathSet>  
                                <pathSet>summary.runtime.suspendTime</pathSet>
                                <pathSet>summary.storage.committed</pathSet>  
                                <pathSet>summary.storage.uncommitted</pathSet>  
                                <pathSet>summary.storage.unshared</pathSet>  
                                <pathSet>summary.vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>VisitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>VisitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>DataCenterToVMFolder</name>
                                        <type>Datacenter</type>
                                        <path>vmFolder</path>
                                        <selectSet>
                                            <name>VisitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVM</name>
                                        <type>VirtualApp</type>
                                        <path>vm</path>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVApp</name>
                                        <type>VirtualApp</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>vAppToVApp</name>
                                        </selectSet>
                                        <selectSet>
                                            <name>vAppToVM</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same header, walk and property list as requestVirtualMachineESX; the one difference is
    /// options.maxObjects of 100. Each response page therefore holds at most 100 machines, and a
    /// continuation token marks further pages. For example, 230 machines come back as at least
    /// three pages, of at most 100, 100 and 30, with a token on each page except the last. Dropping
    /// maxObjects leaves the page size to the server. The property list has to stay in step with
    /// the ESX and _65 copies by hand.
    /// </summary>
    public static string requestVirtualMachineVcenter =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>VirtualMachine</type>
                                <pathSet>config.bootOptions</pathSet>  
                                <pathSet>config.changeVersion</pathSet>  
                                <pathSet>configStatus</pathSet>  
                                <pathSet>config.cpuHotAddEnabled</pathSet>  
                                <pathSet>config.cpuHotRemoveEnabled</pathSet>  
                                <pathSet>config.createDate</pathSet>  
                                <pathSet>config.extraConfig</pathSet>  
                                <pathSet>config.files</pathSet>  
                                <pathSet>config.firmware</pathSet>  
                                <pathSet>config.hardware</pathSet>  
                                <pathSet>config.instanceUuid</pathSet>  
                                <pathSet>config.latencySensitivity</pathSet>  
                                <pathSet>config.managedBy</pathSet>  
                                <pathSet>config.memoryHotAddEnabled</pathSet>  
                                <pathSet>config.memoryReservationLockedToMax</pathSet>  
                                <pathSet>config.scheduledHardwareUpgradeInfo</pathSet>  
                                <pathSet>config.tools.syncTimeWithHost</pathSet>  
                                <pathSet>config.tools.toolsUpgradePolicy</pathSet>  
                                <pathSet>config.uuid</pathSet>  
                                <pathSet>config.version</pathSet>  
                                <pathSet>guest.appHeartbeatStatus</pathSet>  
                                <pathSet>guest.appState</pathSet>  
                                <pathSet>guest.disk</pathSet>  
                                <pathSet>guest.guestFullName</pathSet>  
                                <pathSet>guest.guestKernelCrashed</pathSet>  
                                <pathSet>guest.guestOperationsReady</pathSet>  
                                <pathSet>guest.guestState</pathSet>  
                                <pathSet>guest.guestStateChangeSupported</pathSet>  
                                <pathSet>guest.hostName</pathSet>  
                                <pathSet>guest.interactiveGuestOperationsReady</pathSet>  
                                <pathSet>guest.ipAddress</pathSet>  
                                <pathSet>guest.net</pathSet>  
                                <pathSet>guest.toolsStatus</pathSet>  
                                <pathSet>guest.toolsVersion</pathSet>  
                                <pathSet>layoutEx.file</pathSet>  
                                <pathSet>layoutEx.snapshot</pathSet>  
                                <pathSet>parent</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.shares</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.shares</pathSet>  
                                <pathSet>resourcePool</pathSet>  
                                <pathSet>runtime.consolidationNeeded</pathSet>  
                                <pathSet>runtime.minRequiredEVCModeKey</pathSet>  
                                <pathSet>snapshot.rootSnapshotList</pathSet>  
                                <pathSet>storage</pathSet>  
                                <pathSet>summary.config.annotation</pathSet>  
                                <pathSet>summary.config.guestFullName</pathSet>  
                                <pathSet>summary.config.installBootRequired</pathSet>  
                                <pathSet>summary.config.memorySizeMB</pathSet>  
                                <pathSet>summary.config.name</pathSet>  
                                <pathSet>summary.config.numCpu</pathSet>  
                                <pathSet>summary.config.numEthernetCards</pathSet>  
                                <pathSet>summary.config.numVirtualDisks</pathSet>  
                                <pathSet>summary.config.template</pathSet>  
                                <pathSet>summary.quickStats.balloonedMemory</pathSet>  
                                <pathSet>summary.quickStats.consumedOverheadMemory</pathSet>  
                                <pathSet>summary.quickStats.distributedCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.distributedMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.ftLatencyStatus</pathSet>  
                                <pathSet>summary.quickStats.ftLogBandwidth</pathSet>  
                                <pathSet>summary.quickStats.ftSecondaryLatency</pathSet>  
                                <pathSet>summary.quickStats.guestHeartbeatStatus</pathSet>  
                                <pathSet>summary.quickStats.guestMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.hostMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.overallCpuUsage</pathSet>  
                                <pathSet>summary.quickStats.privateMemory</pathSet>  
                                <pathSet>summary.quickStats.sharedMemory</pathSet>  
                                <pathSet>summary.quickStats.staticCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.staticMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.swappedMemory</pathSet>  
                                <pathSet>summary.runtime.bootTime</pathSet>  
                                <pathSet>summary.runtime.connectionState</pathSet>  
                                <pathSet>summary.runtime.dasVmProtection</pathSet>  
                                <pathSet>summary.runtime.faultToleranceState</pathSet>  
                                <pathSet>summary.runtime.host</pathSet>  
                                <pathSet>summary.runtime.maxCpuUsage</pathSet>  
                                <pathSet>summary.runtime.maxMemoryUsage</pathSet>  
                                <pathSet>summary.runtime.powerState</pathSet>  
                                <pathSet>summary.runtime.suspendTime</pathSet> 
                                <pathSet>summary.storage.committed</pathSet>  
                                <pathSet>summary.storage.uncommitted</pathSet>  
                                <pathSet>summary.storage.unshared</pathSet>
                                <pathSet>summary.vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>VisitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>VisitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>DataCenterToVMFolder</name>
                                        <type>Datacenter</type>
                                        <path>vmFolder</path>
                                        <selectSet>
                                            <name>VisitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVM</name>
                                        <type>VirtualApp</type>
                                        <path>vm</path>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVApp</name>
                                        <type>VirtualApp</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>vAppToVApp</name>
                                        </selectSet>
                                        <selectSet>
                                            <name>vAppToVM</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options>
                            <maxObjects>100</maxObjects>
                        </options>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Every property of every VirtualMachine reached by the VisitFolders walk from {2}, paged at
    /// most 100 objects per response through maxObjects. With all set to true, one page can still
    /// be very large, because full configuration, layout and runtime data come back for each
    /// machine. The caller must follow each token with requestContinueRetrievePropertiesEx to
    /// collect the rest. There is no Header element, unlike the VM templates that name their paths.
    /// </summary>
    public static string requestVirtualMachineAll =
    @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>VirtualMachine</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>VisitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>VisitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>DataCenterToVMFolder</name>
                                        <type>Datacenter</type>
                                        <path>vmFolder</path>
                                        <selectSet>
                                            <name>VisitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVM</name>
                                        <type>VirtualApp</type>
                                        <path>vm</path>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVApp</name>
                                        <type>VirtualApp</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>vAppToVApp</name>
                                        </selectSet>
                                        <selectSet>
                                            <name>vAppToVM</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options>
                            <maxObjects>100</maxObjects>
                        </options>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";
    #endregion

    #region host information

    /// <summary>
    /// Returns a fixed list of HostSystem properties over the host walk from {2}:
    /// Folder.childEntity recursion, Datacenter.hostFolder, and the host lists of ComputeResource
    /// and ClusterComputeResource. The list covers capability, network and storage-device
    /// configuration, vSAN host configuration and runtime, hardware and BIOS info, maintenance and
    /// quarantine flags, summary hardware and quick stats, and the datastore and vm references.
    /// datastore and vm link each host to the objects returned by the datastore and VM templates.
    /// No maxObjects is set, so paging follows the server's choice.
    /// </summary>
    public static string requestHostSystem =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>HostSystem</type>
                                <pathSet>capability</pathSet>  
                                <pathSet>config.dateTimeInfo</pathSet>  
                                <pathSet>config.hyperThread</pathSet>  
                                <pathSet>config.network.consoleVnic</pathSet>  
                                <pathSet>config.network.dnsConfig</pathSet>  
                                <pathSet>config.network.ipRouteConfig</pathSet>  
                                <pathSet>config.network.portgroup</pathSet>  
                                <pathSet>config.network.pnic</pathSet>  
                                <pathSet>config.network.vnic</pathSet>  
                                <pathSet>config.network.vswitch</pathSet>  
                                <pathSet>config.network.vswitch</pathSet>  
                                <pathSet>config.powerSystemInfo</pathSet>  
                                <pathSet>config.service</pathSet>  
                                <pathSet>config.storageDevice.hostBusAdapter</pathSet>  
                                <pathSet>config.storageDevice.multipathInfo</pathSet>  
                                <pathSet>config.storageDevice.scsiLun</pathSet>
                                <pathSet>config.vsanHostConfig</pathSet> 
                                <pathSet>configIssue</pathSet>  
                                <pathSet>configStatus</pathSet>  
                                <pathSet>datastore</pathSet>  
                                <pathSet>hardware.biosInfo</pathSet>  
                                <pathSet>hardware.cpuPowerManagementInfo</pathSet>  
                                <pathSet>hardware.systemInfo</pathSet>  
                                <pathSet>name</pathSet>  
                                <pathSet>parent</pathSet>  
                                <pathSet>runtime.inMaintenanceMode</pathSet>  
                                <pathSet>runtime.inQuarantineMode</pathSet>
                                <pathSet>runtime.vsanRuntimeInfo</pathSet>
                                <pathSet>summary.config.product</pathSet>  
                                <pathSet>summary.hardware.cpuMhz</pathSet>  
                                <pathSet>summary.hardware.cpuModel</pathSet>  
                                <pathSet>summary.hardware.memorySize</pathSet>  
                                <pathSet>summary.hardware.numCpuCores</pathSet>  
                                <pathSet>summary.hardware.numCpuPkgs</pathSet>  
                                <pathSet>summary.hardware.numHBAs</pathSet>  
                                <pathSet>summary.hardware.numNics</pathSet>  
                                <pathSet>summary.hardware.otherIdentifyingInfo</pathSet>  
                                <pathSet>summary.maxEVCModeKey</pathSet>  
                                <pathSet>summary.quickStats.overallCpuUsage</pathSet>  
                                <pathSet>summary.quickStats.overallMemoryUsage</pathSet>  
                                <pathSet>summary.runtime.bootTime</pathSet>  
                                <pathSet>vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same host walk as requestHostSystem, but every HostSystem property is returned because all
    /// is true. No Header element is present, and no maxObjects is set. Full host data includes
    /// large structures such as the complete configuration, so responses can be big, and any
    /// continuation token has to be followed with requestContinueRetrievePropertiesEx. The slots
    /// stay {0} for the body Id, {1} for the PropertyCollector and {2} for the starting Folder.
    /// </summary>
    public static string requestHostSystemAll =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>HostSystem</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns name, config, summary and host of each DistributedVirtualPortgroup. The walk starts
    /// at the fixed Folder group-d1, not at a {2} slot, so only {0} and {1} are filled and any
    /// value meant for {2} has no place here. traverseChild follows Folder.childEntity recursively,
    /// and Datacenter.networkFolder leads into each datacenter's network folder, where
    /// traverseChild continues. A further unnamed spec follows Folder.childEntity as well. host
    /// lists the hosts that can reach each portgroup.
    /// </summary>
    public static string requestDistributedVirtualPortgroup =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>DistributedVirtualPortgroup</type>
                                <pathSet>name</pathSet>
                                <pathSet>config</pathSet>
                                <pathSet>summary</pathSet>
                                <pathSet>host</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>networkFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Folder</type>
                                        <path>childEntity</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same fixed group-d1 start and network-folder walk as requestDistributedVirtualPortgroup, but
    /// all is true, so every portgroup property is returned. Only slots {0} and {1} occur. The walk
    /// reaches portgroups through Datacenter.networkFolder and nested folders. It has no Header
    /// element, and the empty options leave paging to the server, so tokens have to be followed.
    /// </summary>
    public static string requestDistributedVirtualPortgroupAll =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>DistributedVirtualPortgroup</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>networkFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Folder</type>
                                        <path>childEntity</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns name, config, portgroup, summary and customValue of each DistributedVirtualSwitch,
    /// walking from the fixed group-d1 Folder through Datacenter.networkFolder and nested folders.
    /// Only {0} and {1} are slots. portgroup holds references to the switch's portgroups, which
    /// match the objects returned by the portgroup templates, so the two responses can be joined on
    /// those references.
    /// </summary>
    public static string requestDistributedVirtualSwitch =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>DistributedVirtualSwitch</type>
                                <pathSet>name</pathSet>
                                <pathSet>config</pathSet>
                                <pathSet>portgroup</pathSet>
                                <pathSet>summary</pathSet>
                                <pathSet>customValue</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>networkFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Folder</type>
                                        <path>childEntity</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same network-folder walk from group-d1 as requestDistributedVirtualSwitch, with all set to
    /// true, so every switch property is returned, including the full configuration. Only {0} and
    /// {1} are slots. No Header element is present, and no maxObjects limits a page, so the
    /// continuation loop still applies if a token comes back.
    /// </summary>
    public static string requestDistributedVirtualSwitchAll =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>DistributedVirtualSwitch</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>networkFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Folder</type>
                                        <path>childEntity</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    #endregion

    #region vapp/resource pool information

    /// <summary>
    /// Returns name, owner, parent, resourcePool, summary and vm of each ResourcePool; all is
    /// false, so only those paths come back. From the Folder in {2}, visitFolders follows
    /// Folder.childEntity recursively. dcToHf enters each datacenter's hostFolder. crToRp takes
    /// each ComputeResource to its root pool, and rpToRp follows ResourcePool.resourcePool, naming
    /// itself, so pools nested to any depth are reached. owner points back to the compute resource,
    /// and parent and resourcePool give the tree edges.
    /// </summary>
    public static string requestResourcePool =
            @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ResourcePool</type>
                                <all>false</all>
                                <pathSet>name</pathSet>
                                <pathSet>owner</pathSet>
                                <pathSet>parent</pathSet>
                                <pathSet>resourcePool</pathSet>
                                <pathSet>summary</pathSet>
                                <pathSet>vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>visitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>visitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>dcToHf</name>
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>visitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>crToRp</name>
                                        <type>ComputeResource</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>rpToRp</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>rpToRp</name>
                                        <type>ResourcePool</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>rpToRp</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns the same six ResourcePool properties as requestResourcePool but uses a flat set of
    /// named TraversalSpecs, all declared as siblings under objectSet and linked only by name. The
    /// walk starts at the fixed Folder group-d1, so {2} is not used. folderTraversalSpec fans out
    /// to the host, VM, datastore and network folders of each datacenter. The compute-resource,
    /// host-parent, pool and vApp specs then reach every pool. skip false on each spec means each
    /// object passed is also checked against the propSet type. Renaming a spec requires changing
    /// every selectSet that names it.
    /// </summary>
    public static string requestResourcePoolPowercli =
            @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ResourcePool</type>
                                <all>false</all>
                                <pathSet>name</pathSet>
                                <pathSet>owner</pathSet>
                                <pathSet>parent</pathSet>
                                <pathSet>resourcePool</pathSet>
                                <pathSet>summary</pathSet>
                                <pathSet>vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <skip>false</skip>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>folderTraversalSpec</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>computeResourceHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datastoreVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterDatastoreTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterNetworkTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceHostTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>host</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceRpTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterHostTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>hostFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostVmTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterVmTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>vmFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolVmTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datastoreVmTraversalSpec</name>
                                    <type>Datastore</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterDatastoreTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>datastoreFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappVmTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchHostTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.hostMember</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchVmTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterNetworkTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>networkFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostRpTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>parent</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Every property of every ResourcePool, from the Folder in {2}, with the same four spec names
    /// as requestResourcePool. The selectSet links differ: here crToRp and rpToRp each point back
    /// to visitFolders rather than to rpToRp, so the two templates do not walk identically and a
    /// change to one does not carry over to the other. There is no Header element, and the options
    /// are empty, so the server decides page size.
    /// </summary>
    public static string requestResourcePoolAll =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ResourcePool</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>visitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>visitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>dcToHf</name>
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>visitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>crToRp</name>
                                        <type>ComputeResource</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>visitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>rpToRp</name>
                                        <type>ResourcePool</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>visitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";
    #endregion

    #region cluster information

    /// <summary>
    /// Returns name and parent of each ManagedEntity reached by the host walk from {2}.
    /// ManagedEntity covers folders, datacenters, compute resources, clusters and hosts alike, so
    /// each object on the path yields a row. The starting folder itself is included too, because
    /// the obj has no skip element. Following parent references from any row back to the root
    /// rebuilds the inventory path, for example host to cluster to host folder to datacenter.
    /// </summary>
    public static string requestManagedEntity =
            @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ManagedEntity</type>
                                <pathSet>name</pathSet>
                                <pathSet>parent</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same host walk from the Folder in {2} as requestManagedEntity, but all is true, so every
    /// property of every folder, datacenter, compute resource, cluster and host reached is
    /// returned. Those types carry very different property sets, so rows in the response differ in
    /// shape by type. No Header element is present, and paging is left to the server.
    /// </summary>
    public static string requestManagedEntityAll =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ManagedEntity</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns name, childType, parent and customValue of each Folder, walking from the fixed
    /// group-d1 with the flat named spec set used by requestResourcePoolPowercli. Only {0} and {1}
    /// are slots. The propSet names only Folder, so datacenters and other objects along the walk
    /// are traversed but return no properties. childType tells which kinds of children each folder
    /// may hold, which separates host, VM, datastore and network folders that share a name. parent
    /// links each folder to its container.
    /// </summary>
    public static string requestDCandFolders =
@"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>Folder</type>
                                <all>false</all>
                                <pathSet>name</pathSet>
                                <pathSet>childType</pathSet>
                                <pathSet>parent</pathSet>
                                <pathSet>customValue</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <skip>false</skip>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>folderTraversalSpec</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>computeResourceHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datastoreVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterDatastoreTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterNetworkTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceHostTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>host</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceRpTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterHostTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>hostFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostVmTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterVmTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>vmFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolVmTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datastoreVmTraversalSpec</name>
                                    <type>Datastore</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterDatastoreTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>datastoreFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappVmTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchHostTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.hostMember</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchVmTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterNetworkTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>networkFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostRpTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>parent</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options/>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns chosen VirtualApp properties: name, parent, vm, summary, customValue and the
    /// individual CPU and memory allocation fields (shares count and level, reservation,
    /// expandableReservation and limit). The walk is the flat named spec set from the fixed
    /// group-d1. vappTraversalSpec follows VirtualApp.resourcePool recursively, and
    /// computeResourceRpTraversalSpec links into it, so nested vApps under any cluster's pools are
    /// reached. Only {0} and {1} are slots. Asking for allocation subfields one by one keeps the
    /// rows flat, instead of returning whole allocation objects.
    /// </summary>
    public static string requestVapp =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>VirtualApp</type>
                                <all>false</all>
                                <pathSet>name</pathSet>
                                <pathSet>parent</pathSet>
                                <pathSet>vm</pathSet>
                                <pathSet>summary</pathSet>
                                <pathSet>config.cpuAllocation.shares.shares</pathSet>
                                <pathSet>config.cpuAllocation.shares.level</pathSet>
                                <pathSet>config.cpuAllocation.reservation</pathSet>
                                <pathSet>config.cpuAllocation.expandableReservation</pathSet>
                                <pathSet>config.cpuAllocation.limit</pathSet>
                                <pathSet>config.memoryAllocation.shares.shares</pathSet>
                                <pathSet>config.memoryAllocation.shares.level</pathSet>
                                <pathSet>config.memoryAllocation.reservation</pathSet>
                                <pathSet>config.memoryAllocation.expandableReservation</pathSet>
                                <pathSet>config.memoryAllocation.limit</pathSet>
                                <pathSet>customValue</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <skip>false</skip>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>folderTraversalSpec</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>computeResourceHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datastoreVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterDatastoreTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterNetworkTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceHostTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>host</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceRpTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterHostTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>hostFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostVmTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterVmTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>vmFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolVmTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datastoreVmTraversalSpec</name>
                                    <type>Datastore</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterDatastoreTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>datastoreFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappVmTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchHostTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.hostMember</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchVmTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterNetworkTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>networkFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostRpTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>parent</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options/>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns name, configStatus, configuration, configurationEx and summary of each
    /// ClusterComputeResource, walking from the fixed group-d1 with the traverseChild host walk.
    /// Clusters are found as children of host folders reached through Datacenter.hostFolder. The
    /// same walk also descends into hosts, but those return nothing here because the propSet names
    /// only the cluster type. Only {0} and {1} are slots, and options are empty.
    /// </summary>
    public static string requestCluster =
@"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ClusterComputeResource</type>
                                <pathSet>name</pathSet>
                                <pathSet>configStatus</pathSet>
                                <pathSet>configuration</pathSet>
                                <pathSet>configurationEx</pathSet>
                                <pathSet>summary</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>traverseChild</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>traverseChild</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ClusterComputeResource</type>
                                        <path>host</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <selectSet>
                                            <name>traverseChild</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options/>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns a broad fixed set of ClusterComputeResource properties: HA and DRS switches and
    /// defaults, per-VM HA and DRS overrides, swap placement, environmentBrowser, resourcePool,
    /// host, customValue, lifecycleManaged, summary and full configurationEx. The walk is the flat
    /// named spec set from the fixed group-d1. Only {0} and {1} are slots. Several dotted paths sit
    /// inside configuration or configurationEx, which are also requested whole, so the response can
    /// hold the same value twice in different places.
    /// </summary>
    public static string requestClusterPowercli =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ClusterComputeResource</type>
                                <all>false</all>
                                <pathSet>name</pathSet>
                                <pathSet>parent</pathSet>
                                <pathSet>configuration.dasConfig.admissionControlEnabled</pathSet>
                                <pathSet>configuration.dasConfig.enabled</pathSet>
                                <pathSet>configuration.dasConfig.failoverLevel</pathSet>
                                <pathSet>configuration.drsConfig.defaultVmBehavior</pathSet>
                                <pathSet>configuration.drsConfig.enabled</pathSet>
                                <pathSet>customValue</pathSet>
                                <pathSet>environmentBrowser</pathSet>
                                <pathSet>resourcePool</pathSet>
                                <pathSet>configuration.dasVmConfig</pathSet>
                                <pathSet>configuration.drsVmConfig</pathSet>
                                <pathSet>host</pathSet>
                                <pathSet>configuration.dasConfig.defaultVmSettings.isolationResponse</pathSet>
                                <pathSet>configuration.dasConfig.defaultVmSettings.restartPriority</pathSet>
                                <pathSet>configurationEx.vmSwapPlacement</pathSet>
                                <pathSet>configurationEx</pathSet>
                                <pathSet>lifecycleManaged</pathSet>
                                <pathSet>summary</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <skip>false</skip>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>folderTraversalSpec</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>computeResourceHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datastoreVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterDatastoreTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterNetworkTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceHostTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>host</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceRpTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterHostTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>hostFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostVmTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterVmTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>vmFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolVmTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datastoreVmTraversalSpec</name>
                                    <type>Datastore</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterDatastoreTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>datastoreFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappVmTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchHostTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.hostMember</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchVmTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterNetworkTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>networkFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostRpTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>parent</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options/>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Returns only name and configurationEx of each ClusterComputeResource, over the same flat
    /// named spec walk from group-d1 as requestClusterPowercli. configurationEx carries the
    /// cluster's vSAN settings, so this smaller body gives the flag that decides whether the
    /// per-cluster vSAN calls are worth sending. Those calls take the cluster reference in {8}.
    /// Only {0} and {1} are slots here, and there is no Header element.
    /// </summary>
    public static string requestClusterVsanEnabled =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ClusterComputeResource</type>
                                <all>false</all>
                                <pathSet>name</pathSet>
                                <pathSet>configurationEx</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <skip>false</skip>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>folderTraversalSpec</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>computeResourceHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterHostTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>hostRpTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datastoreVmTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterDatastoreTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>datacenterNetworkTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceHostTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>host</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>hostVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>computeResourceRpTraversalSpec</name>
                                    <type>ComputeResource</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterHostTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>hostFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostVmTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterVmTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>vmFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>resourcePoolVmTraversalSpec</name>
                                    <type>ResourcePool</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datastoreVmTraversalSpec</name>
                                    <type>Datastore</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterDatastoreTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>datastoreFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>resourcePool</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>vappTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolTraversalSpec</name>
                                    </selectSet>
                                    <selectSet>
                                        <name>resourcePoolVmTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>vappVmTraversalSpec</name>
                                    <type>VirtualApp</type>
                                    <path>vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchHostTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.hostMember</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>distributedSwitchVmTraversalSpec</name>
                                    <type>DistributedVirtualSwitch</type>
                                    <path>summary.vm</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>datacenterNetworkTraversalSpec</name>
                                    <type>Datacenter</type>
                                    <path>networkFolder</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>folderTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>hostRpTraversalSpec</name>
                                    <type>HostSystem</type>
                                    <path>parent</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>computeResourceRpTraversalSpec</name>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options/>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Reads licenses and licenseAssignmentManager from the object named LicenseManager, with no
    /// traversal. The obj element is a fixed reference rather than a placeholder, so only {0} and
    /// {1} are filled. licenses lists the installed keys with their usage. licenseAssignmentManager
    /// is a further reference for looking up which entity holds which key. One object means one
    /// row, so paging does not arise.
    /// </summary>
    public static string requestLicense =
@"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>LicenseManager</type>
                                <pathSet>licenses</pathSet>
                                <pathSet>licenseAssignmentManager</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""LicenseManager"">LicenseManager</obj>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    #endregion

    #region vmware Vsan

    /// <summary>
    /// get vsan host configuration from the hosts
    /// </summary>
    public static string requestVsanClusterConfig =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>HostSystem</type>
                                <pathSet>config.vsanHostConfig</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <skip>true</skip>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>recursiveFolderSpec</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <skip>true</skip>
                                    <selectSet>
                                        <name>recursiveFolderSpec</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <skip>true</skip>
                                        <selectSet>
                                            <name>recursiveFolderSpec</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>ComputeResource</type>
                                        <path>host</path>
                                        <skip>false</skip>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <type>ComputeResource</type>
                                    <path>host</path>
                                    <skip>false</skip>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <type>Datacenter</type>
                                    <path>hostFolder</path>
                                    <skip>true</skip>
                                    <selectSet>
                                        <name>recursiveFolderSpec</name>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                            <reportMissingObjectsInResults>false</reportMissingObjectsInResults>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// physical disks in each vsan host
    /// </summary>
    public static string requestPhysicalVsanDisks =
@"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <QueryPhysicalVsanDisks xmlns=""urn:vim25"">
                        <_this type=""HostVsanInternalSystem"">{1}</_this>
                        <props>lsom_objects_count</props>
                        <props>uuid</props>
                        <props>isSsd</props>
                        <props>capacity</props>
                        <props>capacityUsed</props>
                        <props>capacityReserved</props>
                        <props>logicalCapacity</props>
                        <props>logicalCapacityUsed</props>
                        <props>logicalCapacityReserved</props>
                        <props>physDiskCapacity</props>
                        <props>physDiskCapacityUsed</props>
                        <props>physDiskCapacityReserved</props>
                        <props>iops</props>
                        <props>iopsReserved</props>
                        <props>disk_health</props>
                        <props>formatVersion</props>
                        <props>publicFormatVersion</props>
                        <props>ssdCapacity</props>
                    </QueryPhysicalVsanDisks>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// get numbers for vsan configuration of each vcenter
    /// </summary>
    public static string requestVsanCluster =
 @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>ClusterComputeResource</type>
                                <pathSet>configurationEx</pathSet>
                                <pathSet>name</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">group-d1</obj>
                                <skip>true</skip>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>recursiveFolderSpec</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <skip>false</skip>
                                    <selectSet>
                                        <name>recursiveFolderSpec</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <type>Datacenter</type>
                                        <path>hostFolder</path>
                                        <skip>true</skip>
                                        <selectSet>
                                            <name>recursiveFolderSpec</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <type>Datacenter</type>
                                    <path>hostFolder</path>
                                    <skip>true</skip>
                                    <selectSet>
                                        <name>recursiveFolderSpec</name>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options/>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// RetrieveProperties - all properties of the performance manager, incl. historical intervals
    /// </summary>
    public static string requestHistoricalInterval =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <RetrieveProperties xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">propertyCollector</_this>
                        <specSet>
                            <propSet>
                                <type>PerformanceManager</type>
                                <all>true</all>
                            </propSet>
                            <objectSet>
                                <obj type=""PerformanceManager"">PerfMgr</obj>
                            </objectSet>
                        </specSet>
                    </RetrieveProperties>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// QueryAvailablePerfMetric - metrics available for an entity at an interval
    /// </summary>
    public static string requestMetricsByInterval =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <QueryAvailablePerfMetric xmlns=""urn:vim25"">
                        <_this type=""PerformanceManager"">PerfMgr</_this>
                        {3}
                        <intervalId>{4}</intervalId>
                    </QueryAvailablePerfMetric>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// QueryPerf - performance values for an entity as csv
    /// </summary>
    public static string requestPerformanceByEntity =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                    <QueryPerf xmlns=""urn:vim25"">
                        <_this type=""PerformanceManager"">PerfMgr</_this>
                        <querySpec>
                            {3}
                            {5}
                            <intervalId>{4}</intervalId>
                            <format>csv</format>
                        </querySpec>
                    </QueryPerf>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// VsanQuerySpaceUsage - Obtain capacity information
    /// </summary>
    public static string requestVsanSpaceReportSystem =
        @"
            <soapenv:Envelope xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                <soapenv:Body>
                    <VsanQuerySpaceUsage xmlns=""urn:vsan"">
                        <_this versionId = ""{7}"" type=""VsanSpaceReportSystem"">vsan-cluster-space-report-system</_this>
                        <cluster versionId = ""{7}"" xmlns=""urn:vim25"" type=""ClusterComputeResource"">{8}</cluster>
                    </VsanQuerySpaceUsage>
                </soapenv:Body>
            </soapenv:Envelope>";

    /// <summary>
    /// VsanQueryVcClusterHealthSummary - Obtain Vsan Health Summary
    /// </summary>
    public static string requestVsanVcClusterHealthSystem =
        @"
            <soapenv:Envelope xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                <soapenv:Body>
                    <VsanQueryVcClusterHealthSummary xmlns=""urn:vsan"">
                        <_this versionId = ""{7}"" type=""VsanVcClusterHealthSystem"">vsan-cluster-health-system</_this>
                        <cluster versionId = ""{7}"" xmlns=""urn:vim25"" type=""ClusterComputeResource"">{8}</cluster>
                    </VsanQueryVcClusterHealthSummary>
                </soapenv:Body>
            </soapenv:Envelope>";

    /// <summary>
    /// VsanClusterGetConfig - Obtain cluster vsan configuration
    /// </summary>
    public static string requestVsanVcClusterConfigSystem =
        @"
            <soapenv:Envelope xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                <soapenv:Body>
                    <VsanClusterGetConfig xmlns=""urn:vsan"">
                        <_this versionId = ""{7}"" type=""VsanVcClusterConfigSystem"">vsan-cluster-config-system</_this>
                        <cluster versionId = ""{7}"" xmlns=""urn:vim25"" type=""ClusterComputeResource"">{8}</cluster>
                    </VsanClusterGetConfig>
                </soapenv:Body>
            </soapenv:Envelope>";

    /// <summary>
    /// VSANVcGetWitnessHosts - Obtain witness hosts of a stretched cluster
    /// </summary>
    public static string requestVimClusterVsanVcStretchedClusterSystem =
        @"
            <soapenv:Envelope xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                <soapenv:Body>
                    <VSANVcGetWitnessHosts xmlns=""urn:vsan"">
                        <_this versionId = ""{7}"" type=""VimClusterVsanVcStretchedClusterSystem"">vsan-stretched-cluster-system</_this>
                        <cluster versionId = ""{7}"" xmlns=""urn:vim25"" type=""ClusterComputeResource"">{8}</cluster>
                    </VSANVcGetWitnessHosts>
                </soapenv:Body>
            </soapenv:Envelope>";

    /// <summary>
    /// VsanPerfGetSupportedEntityTypes - map query types to a moId
    /// </summary>
    public static string requestVsanPerformanceManager =
        @"
            <soapenv:Envelope xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                <soapenv:Body>
                    <VsanPerfGetSupportedEntityTypes xmlns=""urn:vsan"">
                        <_this versionId = ""{7}"" type=""VsanPerformanceManager"">vsan-performance-manager</_this>
                    </VsanPerfGetSupportedEntityTypes>
                </soapenv:Body>
            </soapenv:Envelope>";

    /// <summary>
    /// VsanPerfQueryPerf - metrics between a start and end time for each moId
    /// Options available: https://pubs.vmware.com/vsphere-50/topic/com.vmware.wssdk.apiref.doc_50/vim.cluster.VsanPerformanceManager.html
    /// </summary>
    public static string requestVsanPerformanceEntity =
        @"
            <soapenv:Envelope xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
                <soapenv:Body>
                    <VsanPerfQueryPerf xmlns=""urn:vsan"">
                        <_this versionId = ""{7}"" type=""VsanPerformanceManager"">vsan-performance-manager</_this>
                        <querySpecs xmlns=""urn:vim25"">
                            <entityRefId>{9}:*</entityRefId>
						    <startTime>{10}</startTime>
                            <endTime>{11}</endTime>
                        </querySpecs>
                        <cluster versionId = ""{7}"" xmlns=""urn:vim25"" type=""ClusterComputeResource"">{8}</cluster>
                    </VsanPerfQueryPerf>
                </soapenv:Body>
            </soapenv:Envelope>";

    #endregion

    #region esx65

    /// <summary>
    /// Same header, VisitFolders walk and empty options as requestVirtualMachineESX. The property
    /// list is identical except that config.createDate is absent. A server that rejects an unknown
    /// path would fail the whole request, so keeping a separate list lets callers pick the body
    /// that matches what the target answers. Any other property change still has to be copied into
    /// all four VM path lists by hand.
    /// </summary>
    public static string requestVirtualMachineESX_65 =
        @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>VirtualMachine</type>
                                <pathSet>config.bootOptions</pathSet>  
                                <pathSet>config.changeVersion</pathSet>  
                                <pathSet>configStatus</pathSet>  
                                <pathSet>config.cpuHotAddEnabled</pathSet>  
                                <pathSet>config.cpuHotRemoveEnabled</pathSet>  
                                <pathSet>config.extraConfig</pathSet>  
                                <pathSet>config.files</pathSet>  
                                <pathSet>config.firmware</pathSet>  
                                <pathSet>config.hardware</pathSet>  
                                <pathSet>config.instanceUuid</pathSet>  
                                <pathSet>config.latencySensitivity</pathSet>  
                                <pathSet>config.managedBy</pathSet>  
                                <pathSet>config.memoryHotAddEnabled</pathSet>  
                                <pathSet>config.memoryReservationLockedToMax</pathSet>  
                                <pathSet>config.scheduledHardwareUpgradeInfo</pathSet>  
                                <pathSet>config.tools.syncTimeWithHost</pathSet>  
                                <pathSet>config.tools.toolsUpgradePolicy</pathSet>  
                                <pathSet>config.uuid</pathSet>  
                                <pathSet>config.version</pathSet>  
                                <pathSet>guest.appHeartbeatStatus</pathSet>  
                                <pathSet>guest.appState</pathSet>  
                                <pathSet>guest.disk</pathSet>  
                                <pathSet>guest.guestFullName</pathSet>  
                                <pathSet>guest.guestKernelCrashed</pathSet>  
                                <pathSet>guest.guestOperationsReady</pathSet>  
                                <pathSet>guest.guestState</pathSet>  
                                <pathSet>guest.guestStateChangeSupported</pathSet>  
                                <pathSet>guest.hostName</pathSet>  
                                <pathSet>guest.interactiveGuestOperationsReady</pathSet>  
                                <pathSet>guest.ipAddress</pathSet>  
                                <pathSet>guest.net</pathSet>  
                                <pathSet>guest.toolsStatus</pathSet>  
                                <pathSet>guest.toolsVersion</pathSet>  
                                <pathSet>layoutEx.file</pathSet>  
                                <pathSet>layoutEx.snapshot</pathSet>  
                                <pathSet>parent</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.shares</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.shares</pathSet>  
                                <pathSet>resourcePool</pathSet>  
                                <pathSet>runtime.consolidationNeeded</pathSet>  
                                <pathSet>runtime.minRequiredEVCModeKey</pathSet>  
                                <pathSet>snapshot.rootSnapshotList</pathSet>  
                                <pathSet>storage</pathSet>  
                                <pathSet>summary.config.annotation</pathSet>  
                                <pathSet>summary.config.guestFullName</pathSet>  
                                <pathSet>summary.config.installBootRequired</pathSet>  
                                <pathSet>summary.config.memorySizeMB</pathSet>  
                                <pathSet>summary.config.name</pathSet>  
                                <pathSet>summary.config.numCpu</pathSet>  
                                <pathSet>summary.config.numEthernetCards</pathSet>  
                                <pathSet>summary.config.numVirtualDisks</pathSet>  
                                <pathSet>summary.config.template</pathSet>  
                                <pathSet>summary.quickStats.balloonedMemory</pathSet>  
                                <pathSet>summary.quickStats.consumedOverheadMemory</pathSet>  
                                <pathSet>summary.quickStats.distributedCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.distributedMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.ftLatencyStatus</pathSet>  
                                <pathSet>summary.quickStats.ftLogBandwidth</pathSet>  
                                <pathSet>summary.quickStats.ftSecondaryLatency</pathSet>  
                                <pathSet>summary.quickStats.guestHeartbeatStatus</pathSet>  
                                <pathSet>summary.quickStats.guestMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.hostMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.overallCpuUsage</pathSet>  
                                <pathSet>summary.quickStats.privateMemory</pathSet>  
                                <pathSet>summary.quickStats.sharedMemory</pathSet>  
                                <pathSet>summary.quickStats.staticCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.staticMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.swappedMemory</pathSet>  
                                <pathSet>summary.runtime.bootTime</pathSet>  
                                <pathSet>summary.runtime.connectionState</pathSet>  
                                <pathSet>summary.runtime.dasVmProtection</pathSet>  
                                <pathSet>summary.runtime.faultToleranceState</pathSet>  
                                <pathSet>summary.runtime.host</pathSet>  
                                <pathSet>summary.runtime.maxCpuUsage</pathSet>  
                                <pathSet>summary.runtime.maxMemoryUsage</pathSet>  
                                <pathSet>summary.runtime.powerState</pathSet>  
                                <pathSet>summary.runtime.suspendTime</pathSet>
                                <pathSet>summary.storage.committed</pathSet>  
                                <pathSet>summary.storage.uncommitted</pathSet>  
                                <pathSet>summary.storage.unshared</pathSet>  
                                <pathSet>summary.vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>VisitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>VisitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>DataCenterToVMFolder</name>
                                        <type>Datacenter</type>
                                        <path>vmFolder</path>
                                        <selectSet>
                                            <name>VisitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVM</name>
                                        <type>VirtualApp</type>
                                        <path>vm</path>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVApp</name>
                                        <type>VirtualApp</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>vAppToVApp</name>
                                        </selectSet>
                                        <selectSet>
                                            <name>vAppToVM</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options />
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    /// <summary>
    /// Same as requestVirtualMachineVcenter, including maxObjects 100 per page, but without
    /// config.createDate, matching requestVirtualMachineESX_65. Pages hold at most 100 machines.
    /// For example, 150 machines arrive as at least two pages, with a token on the first that has
    /// to be passed to requestContinueRetrievePropertiesEx. The slots stay {0} for the body Id, {1}
    /// for the PropertyCollector and {2} for the starting Folder.
    /// </summary>
    public static string requestVirtualMachineVcenter_65 =
      @"
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"">
                <s:Header>
                    <Security a:mustUnderstand=""1""
                        xmlns=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                        xmlns:a=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                        xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    </Security>
                </s:Header>
                <s:Body wsu:Id=""Id-{0}"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
                    xmlns:xsd=""http://www.w3.org/2001/XMLSchema""
                    xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
                    <RetrievePropertiesEx xmlns=""urn:vim25"">
                        <_this type=""PropertyCollector"">{1}</_this>
                        <specSet>
                            <propSet>
                                <type>VirtualMachine</type>
                                <pathSet>config.bootOptions</pathSet>  
                                <pathSet>config.changeVersion</pathSet>  
                                <pathSet>configStatus</pathSet>  
                                <pathSet>config.cpuHotAddEnabled</pathSet>  
                                <pathSet>config.cpuHotRemoveEnabled</pathSet>  
                                <pathSet>config.extraConfig</pathSet>  
                                <pathSet>config.files</pathSet>  
                                <pathSet>config.firmware</pathSet>  
                                <pathSet>config.hardware</pathSet>  
                                <pathSet>config.instanceUuid</pathSet>  
                                <pathSet>config.latencySensitivity</pathSet>  
                                <pathSet>config.managedBy</pathSet>  
                                <pathSet>config.memoryHotAddEnabled</pathSet>  
                                <pathSet>config.memoryReservationLockedToMax</pathSet>  
                                <pathSet>config.scheduledHardwareUpgradeInfo</pathSet>  
                                <pathSet>config.tools.syncTimeWithHost</pathSet>  
                                <pathSet>config.tools.toolsUpgradePolicy</pathSet>  
                                <pathSet>config.uuid</pathSet>  
                                <pathSet>config.version</pathSet>  
                                <pathSet>guest.appHeartbeatStatus</pathSet>  
                                <pathSet>guest.appState</pathSet>  
                                <pathSet>guest.disk</pathSet>  
                                <pathSet>guest.guestFullName</pathSet>  
                                <pathSet>guest.guestKernelCrashed</pathSet>  
                                <pathSet>guest.guestOperationsReady</pathSet>  
                                <pathSet>guest.guestState</pathSet>  
                                <pathSet>guest.guestStateChangeSupported</pathSet>  
                                <pathSet>guest.hostName</pathSet>  
                                <pathSet>guest.interactiveGuestOperationsReady</pathSet>  
                                <pathSet>guest.ipAddress</pathSet>  
                                <pathSet>guest.net</pathSet>  
                                <pathSet>guest.toolsStatus</pathSet>  
                                <pathSet>guest.toolsVersion</pathSet>  
                                <pathSet>layoutEx.file</pathSet>  
                                <pathSet>layoutEx.snapshot</pathSet>  
                                <pathSet>parent</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.cpuAllocation.shares</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.limit</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.reservation</pathSet>  
                                <pathSet>resourceConfig.memoryAllocation.shares</pathSet>  
                                <pathSet>resourcePool</pathSet>  
                                <pathSet>runtime.consolidationNeeded</pathSet>  
                                <pathSet>runtime.minRequiredEVCModeKey</pathSet>  
                                <pathSet>snapshot.rootSnapshotList</pathSet>  
                                <pathSet>storage</pathSet>  
                                <pathSet>summary.config.annotation</pathSet>  
                                <pathSet>summary.config.guestFullName</pathSet>  
                                <pathSet>summary.config.installBootRequired</pathSet>  
                                <pathSet>summary.config.memorySizeMB</pathSet>  
                                <pathSet>summary.config.name</pathSet>  
                                <pathSet>summary.config.numCpu</pathSet>  
                                <pathSet>summary.config.numEthernetCards</pathSet>  
                                <pathSet>summary.config.numVirtualDisks</pathSet>  
                                <pathSet>summary.config.template</pathSet>  
                                <pathSet>summary.quickStats.balloonedMemory</pathSet>  
                                <pathSet>summary.quickStats.consumedOverheadMemory</pathSet>  
                                <pathSet>summary.quickStats.distributedCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.distributedMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.ftLatencyStatus</pathSet>  
                                <pathSet>summary.quickStats.ftLogBandwidth</pathSet>  
                                <pathSet>summary.quickStats.ftSecondaryLatency</pathSet>  
                                <pathSet>summary.quickStats.guestHeartbeatStatus</pathSet>  
                                <pathSet>summary.quickStats.guestMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.hostMemoryUsage</pathSet>  
                                <pathSet>summary.quickStats.overallCpuUsage</pathSet>  
                                <pathSet>summary.quickStats.privateMemory</pathSet>  
                                <pathSet>summary.quickStats.sharedMemory</pathSet>  
                                <pathSet>summary.quickStats.staticCpuEntitlement</pathSet>  
                                <pathSet>summary.quickStats.staticMemoryEntitlement</pathSet>  
                                <pathSet>summary.quickStats.swappedMemory</pathSet>  
                                <pathSet>summary.runtime.bootTime</pathSet>  
                                <pathSet>summary.runtime.connectionState</pathSet>  
                                <pathSet>summary.runtime.dasVmProtection</pathSet>  
                                <pathSet>summary.runtime.faultToleranceState</pathSet>  
                                <pathSet>summary.runtime.host</pathSet>  
                                <pathSet>summary.runtime.maxCpuUsage</pathSet>  
                                <pathSet>summary.runtime.maxMemoryUsage</pathSet>  
                                <pathSet>summary.runtime.powerState</pathSet>  
                                <pathSet>summary.runtime.suspendTime</pathSet> 
                                <pathSet>summary.storage.committed</pathSet>  
                                <pathSet>summary.storage.uncommitted</pathSet>  
                                <pathSet>summary.storage.unshared</pathSet>
                                <pathSet>summary.vm</pathSet>
                            </propSet>
                            <objectSet>
                                <obj type=""Folder"">{2}</obj>
                                <selectSet xsi:type=""TraversalSpec"">
                                    <name>VisitFolders</name>
                                    <type>Folder</type>
                                    <path>childEntity</path>
                                    <selectSet>
                                        <name>VisitFolders</name>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>DataCenterToVMFolder</name>
                                        <type>Datacenter</type>
                                        <path>vmFolder</path>
                                        <selectSet>
                                            <name>VisitFolders</name>
                                        </selectSet>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVM</name>
                                        <type>VirtualApp</type>
                                        <path>vm</path>
                                    </selectSet>
                                    <selectSet xsi:type=""TraversalSpec"">
                                        <name>vAppToVApp</name>
                                        <type>VirtualApp</type>
                                        <path>resourcePool</path>
                                        <selectSet>
                                            <name>vAppToVApp</name>
                                        </selectSet>
                                        <selectSet>
                                            <name>vAppToVM</name>
                                        </selectSet>
                                    </selectSet>
                                </selectSet>
                            </objectSet>
                        </specSet>
                        <options>
                            <maxObjects>100</maxObjects>
                        </options>
                    </RetrievePropertiesEx>
                </s:Body>
            </s:Envelope>";

    #endregion

    #endregion
}
