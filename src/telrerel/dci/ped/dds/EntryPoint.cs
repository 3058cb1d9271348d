/*
 * Boots a DDS module inside its AppDomain and hosts any child modules in further AppDomains. Main
 * passes the arguments to MyCommonProgram, whose Execute picks a run mode. In bare mode it stores
 * startup values in the EP singleton's keyed parameters, then calls init(), which reads them back,
 * and then start(). start() loads the conf\dds_core XML, sets up logging and the Spring context
 * and registers the admin console commands; it then runs runDDSAppTask on its own thread, waits on
 * m_areSyncMod, and launches each configured child through runModuleTask one at a time, waiting on
 * the same event for each. A parent hands a child its context, its main task and the program title
 * as AppDomain data, and counts the statuses the child reports to decide when all tasks have
 * started (STARTING_ALL) or finished (DONE_ALL).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Diagnostics.Runtime;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;
using Spring.Objects.Factory.Support;
using Spring.Objects.Factory.Xml;
using ComLib;
using ComLib.Application;
using ComLib.Configuration;
using ComLib.EmailSupport;
using ComLib.Environments;
using ComLib.Logging;
using vs.com.dalbero.evdalor.telrerel.dci.ped.hb;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.evdalor.telrerel.dci.ped.view;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.helper;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.reflection.wrapper;
using vs.com.dalbero.gdsbg.telrerel.dci.post.net;
using vs.com.galretro.pam.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds
{
    /// <summary>
    /// Acts as the loader task for the module's main IDCITask: runDDSAppTask assigns it as
    /// LoaderTask, and the static EP property returns the instance a domain uses. It derives from
    /// MarshalByRefObject, and InitializeLifetimeService returns a null lease, so remoting
    /// references to it do not expire.
    /// </summary>
    class EntryPoint : MarshalByRefObject, IDCITask
    {
        /// <summary>
        /// Runs in three phases. First, configuration, logging and Spring are set up; any exception
        /// there reports FAILED to the parent, calls onTerminated(false) and returns false. Second,
        /// admin console commands are registered when a console is owned. Third, the main task
        /// thread is started, children are loaded, and the call blocks in waitFor until the main
        /// task ends. init() must run first, because m_mcsa and the keyed parameters it reads are
        /// used here.
        /// </summary>
        public bool start()
        {
            try
            {
                // Makes this instance the one EP returns, so getConfiguration,
                // getParentApplication and DefaultDCIProcessLife.onTerminated all reach it.
                m_ep = this ;
                // In the root domain this data slot is empty, so the value is null; runModuleTask
                // fills it in a child domain before running the child's assembly.
                m_idciaDDSParentApp = ( IDCIApplication ) AppDomain.CurrentDomain.GetData( "DDSParentApp" ) ;
                Console.WriteLine( $"EntryPoint.start(): thread_info={Thread.CurrentThread.GetApartmentState()}/{Thread.CurrentThread.Name}/{Thread.CurrentThread.ManagedThreadId}" ) ;

                // Console.KeyAvailable throws InvalidOperationException when there is no console
                // input, for example when input is redirected. In that case g_IsConsoleOwned stays
                // false and all console output is discarded. The admin console below depends on
                // this flag.
                try {
                    var IsConsoleKeyAvailable = Console.KeyAvailable ;
                    g_IsConsoleOwned = true ;
                }
                catch ( InvalidOperationException ) {
                    Console.SetOut( StreamWriter.Null ) ;
                }

                string sConfigPathname = null ;     // default: no command-line for specifying configuration file
                string sDirectory = null ;      // default is the current directory

                // sDirectory is null at this point, so the else branch records the current
                // directory; the value is only used by the log line further down.
                if ( !string.IsNullOrEmpty( sDirectory ) )
                    Directory.SetCurrentDirectory( sDirectory ) ;
                else
                    sDirectory = Directory.GetCurrentDirectory() ;

                // The file name depends on the AppName parameter. For example, AppName "EP" gives
                // BaseDirectory\conf\dds_core_EP.xml, and a missing or empty AppName gives
                // conf\dds_core.xml. The MAE LOAD handler writes files named
                // dds_core_<identity>.xml for the modules it loads.
                string sCompletePathname = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, @"conf\dds_core" ) ;
                if ( !string.IsNullOrEmpty( this[ "AppName" ] as string ) )
                    sCompletePathname += "_" + this[ "AppName" ] + ".xml" ;
                else
                    sCompletePathname += ".xml" ;

                if ( !string.IsNullOrEmpty( sConfigPathname ) ) {
                    FileInfo fi = new FileInfo( sConfigPathname ) ;
                    if ( fi.Exists )
                        sCompletePathname = sConfigPathname ;
                }

                // A missing configuration file is thrown as an exception; the outer catch turns it
                // into a false return after notifying the parent.
                if ( !File.Exists( sCompletePathname ) ) {
                    Console.WriteLine( "EntryPoint.start(): Config-file is not found: filename = {0}", sCompletePathname ) ;
                    throw new Exception( string.Format( "EntryPoint.start(): Config-file is not found: filename = {0}", sCompletePathname ) ) ;
                }

                // set IsBeatingSilent flag if it is defined ...
                DCIProcessLife.IsBeatingSilent = false ;   // default is show heart-beating message
                // Throughout this class, compareExeConfigParam(name, 1, -1) returning 0 is treated
                // as the named app setting switching the feature on or off; any other result keeps
                // the default set on the previous line.
                if (DDSConfiguration.compareExeConfigParam("HeartBeatingMessageOff",1,-1) == 0) {
                    DCIProcessLife.IsBeatingSilent = true ;
                }

                // set IsMessageShown flag if it is defined ..
                MetaDataFactory.IsMessageShown = true ;   // default is show Message
                if (DDSConfiguration.compareExeConfigParam("DomainProxyMessageOff", 1, -1) == 0) {
                    MetaDataFactory.IsMessageShown = false ;
                }

                // initialize configuration
                XMLReaderHelper objXmlReaderHelper = new XMLReaderHelper( sCompletePathname, null ) ;
                try {
                    // Configuration errors are printed with the path, then rethrown so the outer
                    // catch handles them like any other start-up failure.
                    m_ddsc = new DDSConfiguration( objXmlReaderHelper ) ;
                }
                catch ( System.Configuration.ConfigurationErrorsException ex ) {
                    Console.WriteLine( $"EntryPoint.start(): reading Config-file {sCompletePathname} is failed: un-expected EXP!\n{ex}" ) ;
                    throw ;
                }

                // m_ddsc set default value of IsConsoleMessageShow is true
                m_ddsc.IsConsoleMessageShown = true ;
                // Must come after the DDSConfiguration is constructed, because the flag lives on
                // that object.
                if (DDSConfiguration.compareExeConfigParam("ConfigMessageOff",1,-1) == 0) {
                    m_ddsc.IsConsoleMessageShown = false ;
                }

                // Uses the first address returned for the host name; "(null)" is kept when the
                // host has no addresses. The value only feeds the IPADDRESS logging property.
                var sIP = "(null)" ;
                var aIPs = Dns.GetHostAddresses(Dns.GetHostName());
                if (aIPs.Length > 0) sIP = aIPs[0].ToString();

                // sEqType starts empty, so the block always runs. It takes the prefix of
                // ApplicationName before the first underscore: "ABC_DEF" gives "ABC", and a name
                // with no underscore gives "(EQType)".
                var sEqType = "" ;
                if (string.IsNullOrEmpty(sEqType)) {
                    var idxUS = m_ddsc.ApplicationName.IndexOf('_');
                    if (idxUS != -1)
                        sEqType = m_ddsc.ApplicationName.Substring(0, idxUS);
                    else
                        sEqType = "(EQType)";
                }

                // initialize logger
                log4net.GlobalContext.Properties["IPADDRESS"] = sIP;
                // These are log4net global context properties available to log layouts. FILENAME
                // joins the name and rank; for example, "ABC_DEF" with rank 2 gives "ABC_DEF_2".
                // They are set before the logger is fetched from Spring below.
                log4net.GlobalContext.Properties["FACTORY"] = m_ddsc.Factory ;
                log4net.GlobalContext.Properties["EQType"] = sEqType ;
                log4net.GlobalContext.Properties["FILENAME"] = m_ddsc.ApplicationName + "_" + m_ddsc.Rank ;

                // Initialize Spring IOC container

                // get SpringParentContext from AppDomain, if SpringParentContext found ....
                IApplicationContext ctxDdsParent = ( IApplicationContext ) AppDomain.CurrentDomain.GetData( "SpringParentContext" ) ;
                // Assigned before ContextRegistry.GetContext is first called here. It is null in
                // the root domain; in a child domain it is the proxied context that runModuleTask
                // stored.
                ContextRegistry.ParentForAPD = ctxDdsParent ;

                // if the module is a child-module, it set parent app's name for displaying initialization status ...
                var sParentAppName = (m_idciaDDSParentApp != null) ? m_idciaDDSParentApp.ConfigInfo.ApplicationName : "" ;

                // The IDCILog comes from the Spring context. Until this assignment succeeds,
                // failures can only be written to the console, which is why the catch below tests
                // m_idcil for null.
                IApplicationContext ctx = ContextRegistry.GetContext() ;
                m_idcil = ctx.GetObject( "IDCILog" ) as IDCILog ;
                m_idcil.ILogCommon = Common.Logging.LogManager.GetLogger( "default" ) ;
                m_idcil.write(5,$"StartAsService = {this["StartMode"]}, RunMode = {this["RunMode"]}",null);
                m_idcil.write( 3, $"Configuration pathname = {sCompletePathname}", null ) ;
                m_idcil.write( 3, $"Current Working Directory = {sDirectory}", null ) ;
                objXmlReaderHelper.Logger = m_idcil ;

                // load the spring-config-file embedded in the DDSApp module, if any
                string sAsmName = m_ddsc.CodeType.Substring( m_ddsc.CodeType.LastIndexOfAny( new char[] { ',', ' ' } ) + 1 ) ;
                Assembly asmDDSApp = Assembly.Load( sAsmName ) ;
                using ( Stream stmSpringXml = asmDDSApp.GetManifestResourceStream( "vs.spring.xml" ) ) {
                    if ( stmSpringXml != null ) {
                        try {
                            var xodr = new XmlObjectDefinitionReader( ctx as IObjectDefinitionRegistry ) ;
                            var sSpringXmlUri = string.Format( "assembly://{0}/vs/spring.xml", sAsmName ) ;
                            xodr.LoadObjectDefinitions( sSpringXmlUri ) ;
                            m_idcil.write( 5, $"DDSApp module's spring-config-file is found and loaded: pathname = {sSpringXmlUri}", null ) ;
                        }
                        catch ( ObjectDefinitionStoreException ) {
                            Console.WriteLine( "Core\\EntryPoint.start(): loading spring-config-file is failed !" ) ;
                        }
                    }
                    else {
                        Console.WriteLine( "Core\\EntryPoint.start(): The spring-config-file is NOT existed in {0} module. (Skipped!)", m_ddsc.ApplicationName ) ;
                    }
                }

                // program title of console and system tray
                if ( !IsDDSServiceRunning ) {
                    var sProgramTitle = "" ;
                    if ( m_idciaDDSParentApp == null ) {
                        sProgramTitle = $"{m_ddsc.ApplicationName}, {m_ddsc.Factory}, {m_ddsc.Rank}" ;
                        AppDomain.CurrentDomain.SetData( "ProgramTitle", sProgramTitle ) ;
                        var st = this[ "SystemTray" ] as SystemTray ;
                        if ( st != null ) st.IconTip = sProgramTitle ;
                    }
                    else {
                        sProgramTitle = ( string ) AppDomain.CurrentDomain.GetData( "ProgramTitle" ) ;
                    }

                    // Setting Console.Title throws IOException when there is no console window;
                    // the title is then skipped.
                    try {
                        Console.Title = sProgramTitle ;
                    }
                    catch ( IOException ) {
                    }
                }

                Console.WriteLine( "EntryPoint.start(): Program Name = [{0}]", m_ddsc.ApplicationName ) ;
                m_idcil.write( 3, $"Program Name = [{m_ddsc.ApplicationName}]", null ) ;
                Console.WriteLine( "EntryPoint.start(): Fab Shop = [{0}]", m_ddsc.Factory ) ;
                m_idcil.write( 3, $"Fab Shop = [{m_ddsc.Factory}]", null ) ;
            }
            catch ( Exception ex ) {
                // Before the logger exists, the failure can only go to the console.
                if ( m_idcil == null )
                    Console.WriteLine( "DDSCore\\EntryPoint.start(1): unexpected EXP: {0}\n{1}", ex.Message, ex.StackTrace ) ;
                else
                    m_idcil.write( 2, "DDSCore\\EntryPoint.start(1): failed!", ex ) ;

                // m_idcitMain has not been created yet in this phase, so the parent receives a
                // null sender with FAILED.
                if ( m_idciaDDSParentApp != null ) m_idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.FAILED ) ;

                // With the default process life, this calls EP.stop(); because m_idcitMain is
                // still null, stop() returns early, printing a note only in a child module.
                DCIProcessLife.onTerminated( false ) ;
                return false ;
            }

            // admin console and its commands
            if ( g_IsConsoleOwned && m_mcsa.AppSetting_AdminConsole_Disabled != 1 ) {
                Random rndFortunesMotto = null ;
                // The motto file is read as UTF-8, one entry per line. rndFortunesMotto stays null
                // unless the setting exists, which is what switches mottos off in onAfterCommand.
                if ( DDSConfiguration.ExeConfigParamMap.AllKeys.Contains( "AdminConsoleOn.FortuneMottoFile" ) ) {
                    rndFortunesMotto = new Random( ) ;
                    using ( var srMotto = new StreamReader( DDSConfiguration.ExeConfigParamMap[ "AdminConsoleOn.FortuneMottoFile" ].Value, Encoding.UTF8 ) ) {
                        m_alFortunesMotto = new ArrayList( ) ;
                        while ( srMotto.Peek( ) >= 0 )
                            m_alFortunesMotto.Add( srMotto.ReadLine( ) ) ;
                    }
                }

                // m_idcitMain is still null at this point; the console's Owner and the main task's
                // IPAMConsole link are set in runDDSAppTask once the main task exists.
                m_iddscoAdmin = PAMConsoleFactory.getConsole( m_idcitMain, PAMConsoleType.Default, ConsoleKey.O, $"DDS_{m_ddsc.ApplicationName} console >>", "# " ) ;
                // While the admin console is open, the main application's console messages are
                // suppressed; onClosed turns them back on.
                m_iddscoAdmin.onOpened += ( ) => {
                    if ( m_idcitMain is IDCIApplication ) ( ( IDCIApplication ) m_idcitMain ).IsAllConsoleMessageShown = false ;
                } ;
                m_iddscoAdmin.onAfterCommand += ( string[] asArg, bool IsSuccess ) => {
                    // Only after a successful command, and only if a motto file was loaded and is
                    // non-empty. Random.Next(Count) picks an index from 0 to Count-1.
                    if ( IsSuccess && rndFortunesMotto != null && m_alFortunesMotto.Count > 0 )
                        Console.WriteLine( "\n格言: {0}\n", m_alFortunesMotto[ rndFortunesMotto.Next( m_alFortunesMotto.Count ) ] ) ;
                    return true ;
                } ;
                m_iddscoAdmin.onClosed += ( ) => {
                    if ( m_idcitMain is IDCIApplication ) ( ( IDCIApplication ) m_idcitMain ).IsAllConsoleMessageShown = true ;
                } ;
                // On a console error both command events are signalled, so any thread waiting on
                // either of them is released.
                m_iddscoAdmin.onError += ( string[] asArg, bool IsSuccess ) => {
                    m_arePAMConsoleCommandStarted.Set( ) ;
                    m_arePAMConsoleCommandFinished.Set( ) ;
                    return true ;
                } ;

                var pcSplit = new PAMConsoleCommand( "split", "母銀河分割出一個小銀河", "split <src-dot>" ) ;
                pcSplit.onExecute += ( string[] asArg ) => {
                    // asArg[0] is the command word itself, so "split .1" has length 2. The merge
                    // and move commands below count the same way and expect length 3.
                    if ( asArg.Length != 2 ) return false ;
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcSplit ) ;

                var pcDisconnectParent = new PAMConsoleCommand( "disconnect-parent", "模組斷離與父模組關係", "disconnect-parent" ) ;
                // Reports DETACHED about the main task to the main task itself; the status handler
                // in runDDSAppTask decrements m_StartingALLCou for it. All parent links are then
                // cleared: ParentApplication, the Spring parent, and the AppDomain slots.
                // Afterwards IsRootDDSModule reads true in this domain.
                pcDisconnectParent.onExecute += ( string[] asArg ) => {
                    if ( asArg.Length != 1 ) return false ;

                    ( m_idcitMain as IDCIApplication )?.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.DETACHED ) ;
                    m_idcitMain.ParentApplication = null ;
                    ContextRegistry.ParentForAPD = null ;
                    AppDomain.CurrentDomain.SetData( "SpringParentContext", null ) ;
                    m_idciaDDSParentApp = null ;
                    AppDomain.CurrentDomain.SetData( "DDSParentApp", null ) ;
                    AppDomain.CurrentDomain.SetData( "ProgramTitle", null ) ;
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcDisconnectParent ) ;

                var pcMerge = new PAMConsoleCommand( "merge", "小銀河合併入母銀河", "merge <galaxy-id> <dst-dot>" ) ;
                pcMerge.onExecute += ( string[] asArg ) => {
                    if ( asArg.Length != 3 ) return false ;
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcMerge ) ;

                var pcMove = new PAMConsoleCommand( "move", "移動 module", "move <src-dot> <dst-dot>" ) ;
                pcMove.onExecute += ( string[] asArg ) => {
                    if ( asArg.Length != 3 ) return false ;
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcMove ) ;

                // Prints configuration counts, the StartMode parameter, the parsed startup
                // arguments when init() has set them, and the hash codes of the AppDomain data
                // objects, or blanks where a slot is empty.
                var pcWhoAmI = new PAMConsoleCommand( "whoami", "模組的基本信息", "whoami" ) ;
                pcWhoAmI.onExecute += ( string[] asArg ) => {
                    Console.WriteLine( "----------------------------------------" ) ;
                    Console.WriteLine( "basic:" ) ;
                    Console.WriteLine( "\tApplicationName = {0}", ConfigInfo.ApplicationName ) ;
                    Console.WriteLine( "\tFactory = {0}", ConfigInfo.Factory ) ;
                    Console.WriteLine( "\tLogLevel = {0}", ConfigInfo.LogLevel ) ;
                    Console.WriteLine( "\tRank = {0}", ConfigInfo.Rank ) ;
                    Console.WriteLine( "\tIsConsoleMessageShown = {0}", ConfigInfo.IsConsoleMessageShown ) ;
                    Console.WriteLine( "\tnumber of CodeProperties = {0}", ConfigInfo.CodeProperties.Count ) ;
                    Console.WriteLine( "\tnumber of DBConnInfoMap = {0}", ConfigInfo.DBConnInfoMap.Count ) ;
                    Console.WriteLine( "\tnumber of DriveInfoMap = {0}", ConfigInfo.DriveInfoMap.Count ) ;
                    Console.WriteLine( "\tnumber of GlobalParamMap = {0}", ConfigInfo.GlobalParamMap.Count ) ;
                    Console.WriteLine( "\tnumber of DCIModuleList = {0}", ConfigInfo.DCIModuleList.Count ) ;
                    Console.WriteLine( "----------------------------------------" ) ;
                    Console.WriteLine( "App.config:" ) ;
                    Console.WriteLine( "\tStartMode = {0} (=TRUE:window-service, =FALSE:non-windows-service)", this[ "StartMode" ] ) ;
                    Console.WriteLine( "----------------------------------------" ) ;
                    if ( m_mcsa != null ) {
                        Console.WriteLine( "MyCommonStartupArgs:" ) ;
                        Console.WriteLine( "\tAppName = {0}", m_mcsa.AppName ) ;
                        Console.WriteLine( "\tEnvrionment = {0}", m_mcsa.Envrionment ) ;
                        Console.WriteLine( "\tConfig = {0}", m_mcsa.Config ) ;
                        Console.WriteLine( "\tLogFile = {0}", m_mcsa.LogFile ) ;
                        Console.WriteLine( "\tRunMode(=bare:no LM, =monitored(default):LM is enabled) = {0}", m_mcsa.RunMode ) ;
                        Console.WriteLine( "\tAppSetting_AdminConsole_Disabled = {0}", m_mcsa.AppSetting_AdminConsole_Disabled ) ;
                        Console.WriteLine( "\tAppSetting_AutoKillPreInstance_Disabled = {0}", m_mcsa.AppSetting_AutoKillPreInstance_Disabled ) ;
                        Console.WriteLine( "\tAppSetting_MAEService_Disabled = {0}", m_mcsa.AppSetting_MAEService_Disabled ) ;
                    }
                    Console.WriteLine( "----------------------------------------" ) ;

                    var ctxParent = AppDomain.CurrentDomain.GetData( "SpringParentContext" ) as IApplicationContext ;
                    var idciaParent = AppDomain.CurrentDomain.GetData( "DDSParentApp" ) as IDCIApplication ;
                    var sTitle = AppDomain.CurrentDomain.GetData( "ProgramTitle" ) as string ;
                    var iarhResolver = AppDomain.CurrentDomain.GetData( "ownedPlatformAssemblyResolver" ) as IAssemblyResolveHelper ;
                    Console.WriteLine( "AppDomain:" ) ;
                    Console.WriteLine( "\tSpringParentContext = {0:X}", ctxParent == null ? "" : ctxParent.GetHashCode( ).ToString( ) ) ;
                    Console.WriteLine( "\tDDSParentApp = {0:X}", idciaParent == null ? "" : idciaParent.GetHashCode( ).ToString( ) ) ;
                    Console.WriteLine( "\tsProgramTitle = {0}", sTitle == null ? "" : sTitle ) ;
                    Console.WriteLine( "\townedPlatformAssemblyResolver = {0:X}", iarhResolver == null ? "" : iarhResolver.GetHashCode( ).ToString( ) ) ;
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcWhoAmI ) ;

                var pcGC = new PAMConsoleCommand( "gc", "回收垃圾", "gc" ) ;
                pcGC.onExecute += ( string[] asArg ) => {
                    // The generation argument is optional. "gc 1" collects generation 1. "gc" or a
                    // negative number runs a full collection and waits for it. A non-numeric
                    // argument makes TryParse set nGeneration to 0, so "gc x" collects generation
                    // 0.
                    int nGeneration = -1 ;
                    if ( asArg.Length >= 2 ) int.TryParse( asArg[ 1 ], out nGeneration ) ;
                    if ( nGeneration >= 0 )
                        GC.Collect( nGeneration ) ;
                    else {
                        GC.Collect( ) ;
                        if ( Type.GetType( "Mono.Runtime" ) == null ) GC.WaitForFullGCComplete( ) ;   // not implemented in Mono
                    }
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcGC ) ;

                var pcLoop = new PAMConsoleCommand( "loop", "last command for looping, loop <n-times> <delay-k-sec>", "loop 5 30 (執行5次, 每次間隔30秒)" ) ;
                pcLoop.onExecute += ( string[] asArg ) => {
                    // Needs both numbers, as in "loop 5 30". A non-numeric value raises
                    // FormatException, which makes the command fail instead of setting the loop.
                    if ( asArg.Length != 3 ) return false ;

                    try {
                        m_iddscoAdmin.setLoop( int.Parse( asArg[ 1 ] ), int.Parse( asArg[ 2 ] ) ) ;
                    }
                    catch ( FormatException ) {
                        return false ;
                    }
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcLoop ) ;

                var pcShow = new PAMConsoleCommand( "show", "show DDS platform associated information", "show structure/appdomains/os-threads/mgr-threads -v" ) ;
                pcShow.onExecute += ( string[] asArg ) => {
                    // The subcommand is in asArg[1]. appdomains and mgr-threads attach ClrMD
                    // passively to this process with a 5000 ms timeout and read the first CLR
                    // runtime found. os-threads and structure need no attach. Any other subcommand
                    // returns false.
                    if ( asArg.Length < 2 ) return false ;

                    switch ( asArg[ 1 ] ) {
                        case "appdomains":
                            using ( var dt = DataTarget.AttachToProcess( Process.GetCurrentProcess( ).Id, 5000u, AttachFlag.Passive ) ) {
                                ClrRuntime rt = dt.ClrVersions[ 0 ].CreateRuntime( ) ;
                                Console.WriteLine( "\tnumber of APD = {0}, as below:", rt.AppDomains.Count ) ;
                                foreach ( ClrAppDomain apd in rt.AppDomains )
                                    Console.WriteLine( "\t\tID = {0:D10}\tName = {1,-15}\tAddress = {2:X15}", apd.Id, apd.Name, apd.Address ) ;
                            }
                            break ;

                        case "mgr-threads":
                            using ( var dt = DataTarget.AttachToProcess( Process.GetCurrentProcess( ).Id, 5000u, AttachFlag.Passive ) ) {
                                ClrRuntime rt = dt.ClrVersions[ 0 ].CreateRuntime( ) ;
                                Console.WriteLine( "\tnumber of mgr-threads = {0}, as below:", rt.Threads.Count ) ;
                                // Threads are listed grouped by the address of the AppDomain they
                                // belong to.
                                foreach ( ClrThread thd in rt.Threads.OrderBy( t => t.AppDomain ) )
                                    Console.WriteLine( "\t\tID = {0:D10}\tOSThreadId = {1:D10}\tState = {2}\tAppDomainAddress = {3:X15}", thd.ManagedThreadId, thd.OSThreadId, thd.IsAlive, thd.AppDomain ) ;
                            }
                            break ;

                        case "os-threads": {
                                // The thread collection is copied and sorted by OS thread id. A
                                // thread that exits between the snapshot and the property reads
                                // throws InvalidOperationException and is listed as removed.
                                var prCurrent = Process.GetCurrentProcess( ) ;
                                var aThreads = new ProcessThread[ prCurrent.Threads.Count ] ;
                                prCurrent.Threads.CopyTo( aThreads, 0 ) ;
                                Array.Sort( aThreads, ( x, y ) => x.Id - y.Id ) ;
                                Console.WriteLine( "\tnumber of os-threads = {0}, as below:", prCurrent.Threads.Count ) ;
                                foreach ( var pt in aThreads ) {
                                    try {
                                        Console.WriteLine( "\t\tID = {0:D10}\tPrioirty = {1:D2}\tState = {2}\tStart-time = {3}\tElapsed-time = {4}",
                                            pt.Id, pt.CurrentPriority, pt.ThreadState, pt.StartTime.ToString( "yyyyMMdd_HHmmss_fff" ), pt.TotalProcessorTime ) ;
                                    }
                                    catch ( InvalidOperationException ) {
                                        Console.WriteLine( "\t\tid = {0:D10} (removed)", pt.Id ) ;
                                    }
                                }
                            }
                            break ;

                        case "structure": {
                                // The "-v" flag must be the third word, as in "show structure -v",
                                // to make the tree printout verbose.
                                var IsVerbose = asArg.Length >= 3 && asArg[ 2 ] == "-v" ;
                                ConsoleUtil.printPAMModuleTree( ( IConsoleNode ) m_idcitMain, "", true, ".", IsVerbose ) ;
                            }
                            break ;

                        default:
                            return false ;
                    }
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcShow ) ;

                // Handles any command starting with a dot. asArg[0] is the node path, such as
                // ".1.2", and the rest is either a call chain to invoke by reflection or a plain
                // command to forward to that node.
                PAMConsoleCommand pcDot = new PAMWildcardConsoleCommand( ".", "send a dot command", ".1.2.4 shutdown/show threads/show structure/reload/load/<DLR> }" ) ;
                pcDot.onExecute += ( string[] asArg ) => {
                    // The remaining words are joined with spaces into one line. A bare path with
                    // nothing after it gives an empty line, which matches neither form and goes
                    // straight to sendCommand.
                    var asCmdArgs = new string[ asArg.Length - 1 ] ;
                    Array.Copy( asArg, 1, asCmdArgs, 0, asCmdArgs.Length ) ;

                    string sItf = null, sCallChain = null, sMethod = null ;
                    var sCmdLine = EnumerableExtensions.Join( asCmdArgs, " " ) ;

                    // <itf>.<method>(<args>)... : a call chain on a module's object
                    var rgxCall = new Regex( @"(?<itf>\w*)\.(?<CallChain>(?<mth>\w*)\s*\((?<Args>.*[\)#]))" ) ;
                    // For "IFoo.getBar().baz()", itf is "IFoo", mth is "getBar" and CallChain is
                    // "getBar().baz()", because the greedy Args group runs to the last ')' or '#'.
                    // If there are several matches, the values from the last one are kept.
                    foreach ( Match m in rgxCall.Matches( sCmdLine ) ) {
                        sItf = m.Groups[ "itf" ].Value ;
                        sCallChain = m.Groups[ "CallChain" ].Value ;
                        sMethod = m.Groups[ "mth" ].Value ;
                    }

                    if ( !string.IsNullOrEmpty( sMethod ) ) {
                        // Splits the chain into single calls, each either "name(...)" or "name#".
                        // For example, "getBar().baz()" gives ["getBar()", "baz()"].
                        var rgxChain = new Regex( @"(?<Call>\w+\s*(\([^\)]*\)|#)){1}" ) ;
                        var mcCalls = rgxChain.Matches( sCallChain ) ;
                        var asCalls = new string[ mcCalls.Count ] ;
                        for ( int i = 0 ; i < mcCalls.Count ; i++ )
                            asCalls[ i ] = mcCalls[ i ].Groups[ "Call" ].Value ;

                        if ( !string.IsNullOrEmpty( sCallChain ) ) {
                            // The path picks the starting node. Each call is applied to the
                            // previous result, and the interface name is passed only for the first
                            // call. An array result is printed one item per line with its index; a
                            // null result prints nothing.
                            object oRet = ConsoleUtil.findIConsoleNode( m_idcitMain as IConsoleNode, asArg[ 0 ] ) ;
                            foreach ( var sCall in asCalls ) {
                                oRet = ReflectionHelper.invoke( sItf, sCall, oRet ) ;
                                sItf = null ;
                            }

                            if ( oRet is Array ) {
                                Console.WriteLine( "sRet ===" ) ;
                                int nIdx = 0 ;
                                foreach ( object oItem in ( Array ) oRet )
                                    Console.WriteLine( "{0}> {1}", nIdx++, oItem ) ;
                            }
                            else if ( oRet != null ) {
                                Console.WriteLine( "sRet = {0}", oRet ) ;
                            }
                            return true ;
                        }
                    }

                    // Lines that are not a call chain are sent as an ordinary command to the node
                    // at the given path.
                    return ConsoleUtil.sendCommand( ( IConsoleNode ) m_idcitMain, asArg[ 0 ], asCmdArgs ) ;
                } ;
                m_iddscoAdmin.addCommand( pcDot ) ;

                var pcLoad = new PAMConsoleCommand( "load", "load a package, <code-base> <assembly-name> <args>", "load ./ DDSCore -app:EP" ) ;
                pcLoad.onExecute += ( string[] asArg ) => {
                    // Needs at least one module argument after the code base and assembly name.
                    // For example, "load ./ DDSCore -app:EP" gives code base "./", assembly
                    // "DDSCore" and module arguments "-app:EP".
                    if ( asArg.Length < 4 ) return false ;

                    string sCodeBase = asArg[ 1 ] ;
                    string sAssemblyName = asArg[ 2 ] ;
                    var asModuleArgs = new string[ asArg.Length - 3 ] ;
                    Array.Copy( asArg, 3, asModuleArgs, 0, asModuleArgs.Length ) ;
                    string sModuleArgs = string.Join( " ", asModuleArgs ) ;

                    // The new child will report STARTING_ALL once, so the total to reach grows by
                    // one; it is reduced again below if loading fails.
                    m_StartingALLTotalCou++ ;

                    var idciaMain = m_idcitMain as IDCIApplication ;
                    PAMAppEventHandler pamaehAllStarted = null ;
                    // A one-shot handler: on the first STARTING_ALL completion it unsubscribes
                    // itself, hides console messages, and calls setMAECompletedFlag(true, false).
                    // That call releases an MAE LOAD request waiting on m_areMAEStartCmdFinished.
                    pamaehAllStarted = ( IDCITask ipamtSender, DDSAppStatus ddsasSender ) => {
                        if ( ddsasSender == DDSAppStatus.STARTING_ALL ) {
                            idciaMain.OnStatusCompleted -= pamaehAllStarted ;
                            idciaMain.IsAllConsoleMessageShown = false ;
                            Console.WriteLine( "Core\\EntryPoint.command(load): IsAllConsoleMessageShown = false" ) ;
                            setMAECompletedFlag( true, false ) ;
                        }
                    } ;
                    idciaMain.OnStatusCompleted += pamaehAllStarted ;

                    var thdModule = new Thread( runModuleTask ) ;
                    // Reset before starting the thread, so that a signal left over from earlier
                    // cannot release the WaitOne below early.
                    m_areSyncMod.Reset( ) ;
                    thdModule.Start( new string[] { sCodeBase, sAssemblyName, sModuleArgs } ) ;
                    Console.WriteLine( "Core\\EntryPoint.command(load): DDS module is loading..." ) ;
                    // Released when the child reports STARTING or FAILED, or when runModuleTask
                    // cannot find the assembly; m_IsModuleFailed tells these cases apart.
                    m_areSyncMod.WaitOne( ) ;
                    if ( m_IsModuleFailed ) {
                        idciaMain.OnStatusCompleted -= pamaehAllStarted ;
                        m_StartingALLTotalCou-- ;
                        return false ;
                    }
                    Console.WriteLine( "Core\\EntryPoint.command(load): DDS module is starting." ) ;
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcLoad ) ;

                var pcShutdown = new PAMConsoleCommand( "shutdown", "shutdown DDS system", "shutdown" ) ;
                pcShutdown.onExecute += ( string[] asArg ) => {
                    if ( asArg.Length != 1 ) return false ;

                    var idciaMain = m_idcitMain as IDCIApplication ;
                    PAMAppEventHandler pamaehAllDone = null ;
                    // This handler only removes itself once DONE_ALL is reported, so it does not
                    // stay subscribed after shutdown.
                    pamaehAllDone = ( IDCITask ipamtSender, DDSAppStatus ddsasSender ) => {
                        if ( ddsasSender == DDSAppStatus.DONE_ALL )
                            idciaMain.OnStatusCompleted -= pamaehAllDone ;
                    } ;
                    idciaMain.OnStatusCompleted += pamaehAllDone ;

                    // stop() runs on its own thread and the command returns at once; stop() also
                    // stops the admin console that dispatched this command.
                    var thdStop = new Thread( ( ) => { stop( ) ; } ) ;
                    thdStop.Start( ) ;
                    return true ;
                } ;
                m_iddscoAdmin.addCommand( pcShutdown ) ;
            }

            var IsSucceeded = true ;
            try {
                //  launch DDS application task ....
                m_idcil.write( 5, "runDDSAppTask(): before", null );

                // The parent application goes in as the thread parameter. start() then blocks on
                // m_areSyncMod, which runDDSAppTask sets once the main task is constructed, or in
                // its catch block if construction fails.
                m_thdDDSApp = new Thread( runDDSAppTask ) ;
                m_thdDDSApp.Name = $"DDSMainTask_{ConfigInfo.ApplicationName}" ;
                m_thdDDSApp.Start( m_idciaDDSParentApp ) ;
                Console.WriteLine( $"DDSCore\\EntryPoint.start(): runDDSAppTask(): thread_info={m_thdDDSApp.GetApartmentState()}/{m_thdDDSApp.Name}/{m_thdDDSApp.ManagedThreadId}" ) ;
                m_idcil.write( 5, "runDDSAppTask(): after", null );

                m_areSyncMod.WaitOne();

                // check for the creation of core-task
                if ( m_idcitMain == null ) {
                    return false ;
                }

                if (m_idciaDDSParentApp != null) {
                    m_idcitMain.ParentApplication = m_idciaDDSParentApp;
                }
                else {
                    if (!IsDDSServiceRunning) {
                        // In the root module, the tray's custom link opens a structure view. On
                        // each update tick the view is given an entry with an empty name and
                        // indent -1, then one entry per node visited in the module tree, with a
                        // null name shown as ".".
                        var stMini = this["SystemTray"] as SystemTray;
                        if (stMini != null) {
                            var dicsEvtTypes = new Dictionary<string, EventHandler>();
                            dicsEvtTypes.Add("DDS產品結構",
                                (object o, EventArgs e) => {
                                    var sv = new DDSStructureView();

                                    sv.Visible = true;
                                    sv.Activate();
                                    sv.Show();

                                    sv.OnUpdateTick += delegate (object sender, EventArgs e2) {
                                        sv.addModuleInfo("",-1);
                                        ConsoleUtil.visitPAMModuleTree((IConsoleNode) m_idcitMain,1,true,".",
                                            (sName,nIndent) => {
                                                sv.addModuleInfo(sName == null ? "." : sName,nIndent);
                                            }
                                        );
                                    };
                                }
                            );
                            stMini.CustomLinks = dicsEvtTypes;
                        }
                    }
                }

                // load children modules...
                var alChildModules = m_ddsc.DCIModuleList ;
                foreach ( DDSConfiguration.DCIModule dci in alChildModules ) {
                    // "(read-by-app)" entries are left for the application to start itself; the
                    // same entries are excluded from m_StartingALLTotalCou.
                    if ( dci.AssemblyName == "(read-by-app)" ) continue ;
                    m_idcil.write( 5, $"module is loaded: asm_name = {dci.AssemblyName}, exe_dir = {dci.CodeBase}, arg_list = {dci.Arguments}", null ) ;

                    var thdModule = new Thread( runModuleTask ) ;
                    thdModule.Name = $"DDSModuleTask_{dci.Arguments}" ;
                    // Children start one after another: the event is reset, then awaited until
                    // this child reports STARTING or FAILED, or is found missing, before the next
                    // child is launched.
                    m_areSyncMod.Reset( ) ;
                    thdModule.Start( new string[] { dci.CodeBase, dci.AssemblyName, dci.Arguments } ) ;
                    Console.WriteLine( $"DDSCore\\EntryPoint.start(): runModuleTask(): thread_info={thdModule.GetApartmentState()}/{thdModule.Name}/{thdModule.ManagedThreadId}" ) ;

                    m_areSyncMod.WaitOne() ;
                }

                // waiting for main task to done
                if ( m_idcitMain != null ) m_idcitMain.waitFor() ;
            }
            catch ( Exception ex ) {
                IsSucceeded = false ;
                m_idcil.write( 2, "DDSCore\\EntryPoint.start(2): unexpected EXP: {0}\n{1}", ex ) ;
            }
            finally {
                // A child module removes its main task from the parent application on the way out,
                // whether start ended normally or with an exception.
                if ( m_idciaDDSParentApp != null ) {
                    m_idciaDDSParentApp.unregisterTask( m_idcitMain ) ;
                }

                m_idcil.write( 5, "DDSCore\\EntryPoint.start(2): down.", null ) ;

                // Passes true only when the main task exists and its status is still "Init". A
                // task that ended as "Done", or one never created, passes false.
                DCIProcessLife.onTerminated( ( m_idcitMain == null || m_idcitMain.CurrentStatus != "Init" ) ? false : true ) ;
            }

            return IsSucceeded ;
        }

        /// <summary>
        /// m_areMAEStartCmdFinished is set through setMAECompletedFlag when a loaded module
        /// completes STARTING_ALL, and is awaited by the MAE LOAD handler. m_areMAEStopCmdFinished
        /// is set by the same method's second argument.
        /// </summary>
        private AutoResetEvent m_areMAEStopCmdFinished = new AutoResetEvent( false ) ;
        private AutoResetEvent m_areMAEStartCmdFinished = new AutoResetEvent( false ) ;
        private Dictionary<string, IDCIApplication> dicsidicaUniverse = new Dictionary<string, IDCIApplication>( 3 ) ;

        /// <summary>
        /// Needs both MAEService.MappingID and MAEService.endpoint app settings, and returns false
        /// without opening anything if either is missing or empty. A DirectoryNotFoundException
        /// from the socket factory set-up reaches the caller in runDDSAppTask, which reports it.
        /// </summary>
        bool startMAE() {
            // MAE Start ...
            var ceMappingID = DDSConfiguration.ExeConfigParamMap[ "MAEService.MappingID" ];
            if ( ceMappingID == null || string.IsNullOrEmpty( ceMappingID.Value ) ) {
                Console.WriteLine( $"Core\\EntryPoint.startMAE(): there is no MAEService.MappingID in app setting, starting MAEService is failed ! (STOP)" ) ;
                return false ;
            }

            var ceEndpoint = DDSConfiguration.ExeConfigParamMap[ "MAEService.endpoint" ];
            if ( ceEndpoint == null || string.IsNullOrEmpty( ceEndpoint.Value ) ) {
                Console.WriteLine( $"Core\\EntryPoint.startMAE(): there is no MAEService.endpoint in app setting, starting MAEService is failed ! (STOP)" ) ;
                return false ;
            }

            DDSSocketFactory.init( "./conf/socket_factory_for_MAE.xml", true ) ;
            m_iddssMAE = DDSServerFactory.getServer( true, DDSEncapsulationMethod.Dot, new object[] { ceMappingID.Value, ceEndpoint.Value } ) ;
            // Each accepted connection gets its own data handler. Every packet is decoded into a
            // command code and arguments, and a reply is sent through the same socket service: 500
            // with error text in the failure branches, 200 with a message when the command
            // completes.
            m_iddssMAE.onAccepted += ( object oValue ) => {

                var iddss = oValue as IDDSSocket ;

                iddss.onDataArrived += ( IDDSSocketService iddsss, byte[] abData ) => {

                    int nCommand = 0 ;
                    object[] aoArgs = null ;
                    iddsss.command( abData, out nCommand, out aoArgs ) ;
                    Console.Write( $"Core\\EntryPoint.startMAE()\\onDataArrived(): 接收到命令: Code = {nCommand}, Arguments = " ) ;
                    foreach ( var o in aoArgs ) {
                        Console.Write( $", {o}" ) ;
                    }
                    Console.WriteLine( "" ) ;

                    switch ( ( MAEClientStub.COMMAND ) nCommand ) {
                        case MAEClientStub.COMMAND.LOAD: {

                            // download and copy ......
                            var asPara = Array.ConvertAll( aoArgs, ( p => p.ToString( ) ) ) ;
                            var sFileURI = asPara[ 0 ] ;
                            var sIdentity = DateTime.Now.ToString( "yyyyMMddHHmmssfff" ) ;
                            try {
                                Directory.CreateDirectory( "./bundles" ) ;
                                using ( var wc = new WebClient() )
                                    wc.DownloadFile( sFileURI, "./bundles/" + sIdentity + ".ear" ) ;
                            }
                            catch ( WebException ex ) {
                                iddsss.command( 500, new object[] { ex.ToString( ) } ) ;
                                break ;
                            }

                            try {
                                string sParsedConfContent = null ;
                                using ( StreamReader sr = new StreamReader( File.OpenRead( "./conf/TEMPLATE_dds_core.xml" ) ) ) {
                                    // The whole template is a format string: {0} becomes the
                                    // identity and {1} the .ear file name. Any literal brace in
                                    // the template must therefore be doubled. The result is
                                    // written as conf/dds_core_<identity>.xml.
                                    sParsedConfContent = string.Format( sr.ReadToEnd( ), sIdentity, sIdentity + ".ear" ) ;
                                }

                                using ( var writer = new StreamWriter( File.OpenWrite( $"./conf/dds_core_{sIdentity}.xml" ) ) ) {
                                    writer.Write( sParsedConfContent ) ;
                                }
                            }
                            catch ( FileNotFoundException ex ) {
                                iddsss.command( 500, new object[] { ex.ToString( ) } ) ;
                                break ;
                            }

                            // load ddsservice with spring xml ......
                            asPara = new string[] {
                                "load",
                                "./",
                                "DDSCore",
                                $"-app:{sIdentity}"
                            } ;
                            // Sends "load ./ DDSCore -app:<identity>" to the root node, which runs
                            // the load command above. The handler then blocks until that module's
                            // STARTING_ALL completion sets m_areMAEStartCmdFinished.
                            if ( !ConsoleUtil.sendCommand( ( IConsoleNode ) m_idcitMain, ".", asPara ) ) {
                                iddsss.command( 500, new object[] { $"module {sIdentity} is not started" } ) ;
                                break ;
                            }
                            m_areMAEStartCmdFinished.WaitOne( ) ;

                            Console.WriteLine( $"Core\\EntryPoint.startMAE(): onDataArrived(): Load command is finished !" ) ;

                            iddsss.command( 200, new object[] { "MAEClientStub.COMMAND.LOAD is executed" } ) ;
                        }
                        break ;
                        case MAEClientStub.COMMAND.SEND: {
                            var asPara = Array.ConvertAll( aoArgs, ( p => p.ToString( ) ) ) ;
                            // A first argument starting with a dot is a node path, and the rest
                            // are the command. For example, [".1", "show", "structure"] goes to
                            // node .1, while ["whoami"] goes whole to the root ".".
                            if ( asPara[ 0 ].StartsWith( "." ) )
                                ConsoleUtil.sendCommand( ( IConsoleNode ) m_idcitMain, asPara[ 0 ], asPara.Skip( 1 ).ToArray( ) ) ;
                            else
                                ConsoleUtil.sendCommand( ( IConsoleNode ) m_idcitMain, ".", asPara ) ;

                            Console.WriteLine( $"Core\\EntryPoint.startMAE()\\onDataArrived(): command is executed." ) ;

                            iddsss.command( 200, new object[] { "MAEClientStub.COMMAND.SEND is executed" } ) ;
                        }
                        break ;
                        case MAEClientStub.COMMAND.CLOSE: {
                            // done in this->stop( )
                        }
                        break ;
                    }
                } ;
            } ;
            m_iddssMAE.start( ) ;

            return true ;
        }

        /// <summary>
        /// The parameter is {code base, assembly name, argument line}. The new domain is named
        /// after the first word of the argument line and configured from
        /// &lt;assembly&gt;.exe.config. ExecuteAssemblyByName blocks for the child's whole life,
        /// after which the domain is unloaded.
        /// </summary>
        void runModuleTask( object oParam )
        {
            var asModuleTaskParam = oParam as string[] ;

            AppDomainSetup ads = new AppDomainSetup( ) ;
            ads.ApplicationBase = asModuleTaskParam[ 0 ] ;
            ads.ConfigurationFile = $"{asModuleTaskParam[ 1 ]}.exe.config" ;
            // Splits on single spaces, so "-app:EP -x" gives ["-app:EP", "-x"], and the domain is
            // named "-app:EP".
            var asCmdArgs = asModuleTaskParam[ 2 ].Split(new char[] {' '}) ;

            AppDomain ad = AppDomain.CreateDomain( asCmdArgs[0], null, ads ) ;

            IApplicationContext ctxCore = ContextRegistry.GetContext( ) ;
            IApplicationContext ctxParent = SpringApplicationContextProxy.NewInstance( ctxCore, typeof( IApplicationContext ) ) as IApplicationContext ;

            // These three slots are what the child's Main and start() read: the Spring parent, the
            // parent application (this module's main task, which makes the child non-root) and the
            // program title.
            ad.SetData( "SpringParentContext", ctxParent ) ;
            ad.SetData( "DDSParentApp", m_idcitMain ) ;
            ad.SetData("ProgramTitle",AppDomain.CurrentDomain.GetData("ProgramTitle"));
            try {
                var iRetVal = ad.ExecuteAssemblyByName( asModuleTaskParam[ 1 ], asCmdArgs ) ;
            }
            catch ( FileNotFoundException ) {
                // A missing assembly never reports a status, so the failure flag is set and the
                // waiting loader is released here instead.
                Console.WriteLine( $"DDSCore\\EntryPoint.runModuleTask(): AppName = {ConfigInfo.ApplicationName}: assemblyName is incorrect !" ) ;
                m_IsModuleFailed = true ;
                m_areSyncMod.Set( ) ;
            }
            try {
                Console.WriteLine( $"{asCmdArgs[ 0 ]})------------> MT-2.1, start to unload children APD (waiting...)" ) ;
                // Runs after the child's Main returns, whether it ended normally or with a missing
                // assembly. If unloading is refused, a collection is forced and the exception is
                // printed.
                if ( ad != null ) AppDomain.Unload( ad ) ;
                Console.WriteLine( $"{asCmdArgs[ 0 ]})------------> MT-2.2, [OK] children APD is unloaded." ) ;
            }
            catch ( System.CannotUnloadAppDomainException ex ) {
                GC.Collect( ) ;
                Console.WriteLine( $"{asCmdArgs[ 0 ]})DDSCore\\EntryPoint.runModuleTask(): un-intended exception is thrown:\n{ex}" ) ;
            }
        }

        // thread entry function: main() of MA
        void runDDSAppTask( object oParam )
        {
            // Builds and drives the main task. It creates the task from Spring by ApplicationName,
            // subscribes to child statuses and releases start() through m_areSyncMod. It then
            // advances the task from "Ctor", waits for a key in "Wait", and calls init and, if
            // that succeeds, start. The finally block reports DONE and DONE_ALL.
            var idciaDDSParentApp = ( IDCIApplication ) oParam ;
            try {
                // setup for application domain
                IApplicationContext ctx = ContextRegistry.GetContext( ) ;
                m_idcil.write( 5, "Core\\EntryPoint.runDDSAppTask(): ContextRegistry.GetContext()", null ) ;

                m_IsMainTaskReady = false ;
                m_idcitMain = ctx.GetObject( m_ddsc.ApplicationName ) as IDCITask ;
                if ( m_idcitMain == null ) throw new InvalidCastException( "DDSApp object in spring is not IDCITask!" ) ;

                var sAppName = ConfigInfo.ApplicationName ;
                var alChildModules = m_ddsc.DCIModuleList ;
                // Counts the main task plus every child this module launches itself. For example,
                // three configured modules of which one is "(read-by-app)" give 1 + 2 = 3.
                m_StartingALLTotalCou = 1 /* base module task*/ + alChildModules.Count( dci => dci.AssemblyName != "(read-by-app)" ) ;   // read-by-app modules are started by the app itself, before this handler listens
                if ( m_idcitMain is IDCIApplication ) {
                    ( ( IDCIApplication ) m_idcitMain ).OnChildrenAppStatusChanged +=
                        ( IDCITask idcitChild, DDSAppStatus ddsasChild ) => {
                            // Handles the statuses that this same code, running in a child domain,
                            // reports to its parent application through
                            // notifyChildenStatusChanged.
                            switch ( ddsasChild ) {
                                case DDSAppStatus.DETACHED: {
                                        m_StartingALLCou-- ;
                                    }
                                    break ;

                                case DDSAppStatus.MERGE: {
                                    }
                                    break ;

                                case DDSAppStatus.STARTING:
                                case DDSAppStatus.FAILED: {
                                        // STARTING and FAILED both release whoever is waiting on
                                        // m_areSyncMod for the current child, either start() or
                                        // the load command; the flag is true only for FAILED.
                                        m_IsModuleFailed = ddsasChild == DDSAppStatus.FAILED ;
                                        m_areSyncMod.Set( ) ;
                                    }
                                    break ;

                                case DDSAppStatus.STARTING_ALL: {
                                        var sAppName1 = ConfigInfo.ApplicationName ;
                                        var sName1 = idcitChild.ConfigInfo.ApplicationName ;

                                        // The count is capped at the total. With a total of 3, the
                                        // main task's own STARTING_ALL and the two children's each
                                        // add one; the third arrival notifies the parent and
                                        // raises this module's own completion event.
                                        if ( ++m_StartingALLCou > m_StartingALLTotalCou ) m_StartingALLCou = m_StartingALLTotalCou ;

                                        if ( m_StartingALLCou == m_StartingALLTotalCou ) {
                                            // notifyChildenStatusChanged is for parent to change it's status-system
                                            if ( idciaDDSParentApp != null ) idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.STARTING_ALL ) ;

                                            // notifyStatusCompleted is for self to change self-UI system
                                            ( m_idcitMain as IDCIApplication ).notifyStatusCompleted( m_idcitMain, DDSAppStatus.STARTING_ALL ) ;
                                        }
                                    }
                                    break ;

                                case DDSAppStatus.DONE_ALL: {
                                        var sAppName1 = ConfigInfo.ApplicationName ;
                                        var sName1 = idcitChild.ConfigInfo.ApplicationName ;

                                        // Counts down, floored at 0. When it reaches 0, every task
                                        // has finished, and DONE_ALL is passed to the parent and
                                        // to this module's own completion event.
                                        if ( --m_StartingALLCou < 0 ) m_StartingALLCou = 0 ;

                                        if ( m_StartingALLCou == 0 ) {
                                            // notifyChildenStatusChanged is for parent to change it's status
                                            if ( idciaDDSParentApp != null ) idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.DONE_ALL ) ;

                                            // notifyStatusCompleted is for self to change self-UI system
                                            ( m_idcitMain as IDCIApplication ).notifyStatusCompleted( m_idcitMain, DDSAppStatus.DONE_ALL ) ;
                                        }
                                    }
                                    break ;
                            }
                        } ;
                }

                // run init, start, run ....
                m_idcitMain.LoaderTask = m_ep ;

                // ApplicationContextAware support for objects
                if ( m_idcitMain is IApplicationContextAware ) {
                    var appCtxAware = (m_idcitMain as IApplicationContextAware) ;
                    appCtxAware.ApplicationContext = ctx ;
                }

                // ApplicationEventListener support for the root context
                if ( ctx.ParentContext == null ) {
                    ctx.Subscribe( this ) ;
                }

                m_idcil.write( 5, "Core\\EntryPoint.runDDSAppTask(): after ctx.GetObject(m_ddsc.ApplicationName)", null ) ;

                // notifyChildenStatusChanged is for parent of parent to change it's status
                if ( idciaDDSParentApp != null ) idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.CONSTRUTED ) ;

                m_idcitMain.DCIProcessLife = DCIProcessLife ;
                // Releases start() as soon as the task exists, so child modules begin loading
                // while the main task is still being initialized.
                m_areSyncMod.Set( ) ;

                // Plays startup.wav unless StartupMusicOff is set. A fresh GUID in "N" format
                // names the media alias, so modules playing at the same time do not clash. Play
                // and close run on a pool thread, so start-up is not delayed.
                if(DDSConfiguration.compareExeConfigParam("StartupMusicOff", 1, -1) != 0) {
                    const string sWavFilePathname = @"startup.wav";
                    var sAlias = Guid.NewGuid( ).ToString( "N" ) ;
                    NativeMethods.MciSendString( $@"open ""{sWavFilePathname}"" type waveaudio alias {sAlias}", null, 0, IntPtr.Zero ) ;
                    ThreadPool.QueueUserWorkItem( o => {
                        NativeMethods.MciSendString( $"play {sAlias} wait", null, 0, IntPtr.Zero ) ;
                        NativeMethods.MciSendString( $"close {sAlias}", null, 0, IntPtr.Zero ) ;
                    } ) ;
                }
                m_idcitMain.changeStatus( null ) ; // mandatory: change from "Ctor"

                // if the task waits for debugging, pause until a key is pressed ...
                if ( m_idcitMain.CurrentStatus == "Wait" ) {
                    while ( !Console.KeyAvailable ) {
                        DCIProcessLife.onHeartBeating( ) ;
                        Thread.Sleep( 5000 ) ;
                    }
                    Console.WriteLine( $"Core\\EntryPoint.runDDSAppTask(): key is pressed : char = {Convert.ToString( Console.ReadKey( true ).KeyChar )}" ) ;

                    // goto RUN state.
                    m_idcitMain.changeStatus( null ) ;   // mandatory: change from "Wait"
                }

                //=== IDCITask
                m_idcil.write( 5, "Core\\EntryPoint.runDDSAppTask(): before m_idcitMain.init().", null ) ;
                // The init result decides whether the task is started. INITED is reported to the
                // parent either way.
                m_IsMainTaskReady = m_idcitMain.init( ) ;
                if ( idciaDDSParentApp != null ) idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.INITED ) ;
                m_idcil.write( 5, "Core\\EntryPoint.runDDSAppTask(): after m_idcitMain.init().", null ) ;

                if ( m_IsMainTaskReady ) {
                    // goto RUN state.
                    m_idcitMain.changeStatus( null ) ;  // mandatory: change from "INITED"

                    // launch console thread
                    if ( m_iddscoAdmin != null ) {
                        // Only the root module starts the admin console and the MAE server, and
                        // only when AdminConsoleOn is set. MAE additionally requires that the
                        // startup arguments do not set MAEService_Disabled to 1.
                        if(DDSConfiguration.compareExeConfigParam("AdminConsoleOn", 1, -1) == 0) {
                            // only the root module runs the admin console
                            if (idciaDDSParentApp == null) {
                                m_iddscoAdmin.start();
                                Console.WriteLine("DDSCore\\EntryPoint.runDDSAppTask(): runModuleTask(): Admin Console is started.");
                            }

                            // MAE should be launch in root application only.
                            if (idciaDDSParentApp == null && m_mcsa.AppSetting_MAEService_Disabled != 1) {
                                try {
                                    if (startMAE()) {
                                        Console.WriteLine("DDSCore\\EntryPoint.runDDSAppTask(): runModuleTask(): MAE is started.");
                                    }
                                } catch (DirectoryNotFoundException ex) {
                                    Console.WriteLine($"DDSCore\\EntryPoint.runDDSAppTask(): MAE server starting failed, configuration file is not found.\n\t{ex.Message}");
                                }
                            }
                        }

                        // Links console and task both ways, so console commands can reach the
                        // module tree.
                        if ( m_idcitMain is IConsoleNode ) ( ( IConsoleNode ) m_idcitMain ).IPAMConsole = m_iddscoAdmin ;
                        m_iddscoAdmin.Owner = m_idcitMain ;
                    }

                    //=== IDCIApplication which has children
                    m_idcil.write( 5, "DDSCore\\EntryPoint.runDDSAppTask(): before m_idcitMain.start().", null ) ;

                    // The parent hears STARTING before the task starts, which releases the
                    // parent's wait for this child.
                    if ( idciaDDSParentApp != null ) idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.STARTING ) ;

                    // for AP-component-container to reports task of all STARTING has started (including the self)
                    ( m_idcitMain as IDCIApplication )?.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.STARTING_ALL ) ;

                    // Blocks for as long as the main task's start runs; the result is kept as the
                    // ready flag.
                    m_IsMainTaskReady = m_idcitMain.start( ) ;
                }
            }
            catch ( Exception ex ) {
                // let main thread go ahead ...
                m_areSyncMod.Set( ) ;

                // The catch sets m_areSyncMod so that start() is not left blocked if the failure
                // happened before construction finished. The parent is told FAILED, and the task,
                // if it was created, is moved to "Fail".
                m_IsMainTaskReady = false ;

                // notifyChildenStatusChanged is for parent to change it's system
                if ( idciaDDSParentApp != null ) idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.FAILED ) ;

                // let the task change status to Fail
                if ( m_idcitMain != null ) m_idcitMain.changeStatus( "Fail" ) ;

                // exceptions ....
                m_idcil.write( 1, "DDSCore\\EntryPoint.runDDSAppTask(): un-intended exception is thrown.", ex ) ;
            }
            finally {
                // Every main task that was created reports DONE to its parent and DONE_ALL to
                // itself, even after a failure. Only a status of "Ctor", "Wait" or "Run" is moved
                // to "Done"; others such as "Fail" are kept.
                if ( m_idcitMain != null ) {
                    if ( idciaDDSParentApp != null ) {
                        idciaDDSParentApp.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.DONE ) ;
                    }

                    // for component-container to reports task of all DONE has done (including the self)
                    ( m_idcitMain as IDCIApplication )?.notifyChildenStatusChanged( m_idcitMain, DDSAppStatus.DONE_ALL ) ;

                    if ( m_idcitMain.CurrentStatus == "Ctor" || m_idcitMain.CurrentStatus == "Wait" || m_idcitMain.CurrentStatus == "Run" )
                        m_idcitMain.changeStatus( "Done" ) ;

                    m_idcitMain.Down = true ;
                }

                m_idcil.write( 5, "DDSCore\\EntryPoint.runDDSAppTask(): done.", null ) ;
            }
        }

        // EventHandler
        public void HandleClientEvents( object sender, ApplicationEventArgs args )
        {
            // Spring application events are printed and then handed to the configuration object.
            Console.WriteLine( $"EP> spring event is received: event = {args.ToString( )}, AppName = {ConfigInfo.ApplicationName}" ) ;
            m_ddsc.HandleApplicationEvent( sender, args ) ;
        }

        // called per DDS applications.
        static void Main( string[] asArg )
        {
            // Sets the current directory to the assembly's folder when it was loaded from a file,
            // and clears the screen only in the root module when StartupClearScreenOn is set and a
            // console is owned. It then runs MyCommonProgram through App.Run; with no arguments,
            // "monitored" is passed as the only argument.
            var windowsIdentity = WindowsIdentity.GetCurrent() ;
            Console.WriteLine( $"EntryPoint.Main(): 你好 {windowsIdentity.Name}, 歡迎使用 !" ) ;

            bool IsWow64Process ;
            // The Windows IsWow64Process result is only printed, together with the OS and process
            // bitness.
            NativeMethods.IsWow64Process(Process.GetCurrentProcess().Handle,out IsWow64Process);
            Console.Out.WriteLine($"EntryPoint.Main(): Is64BitOS={Environment.Is64BitOperatingSystem}, Is64BitProcess={Environment.Is64BitProcess}, IsWow64Process={IsWow64Process}");
            Console.WriteLine($"EntryPoint.Main(): Platform Version: Spring_{Assembly.GetAssembly(typeof(ContextRegistry)).GetName().Version}, DDSCore_{Assembly.GetExecutingAssembly().GetName().Version}");

            Process CurrentProcess = Process.GetCurrentProcess();
            // loaded from a bundle (no file) in a platform's child domain, it keeps the host program's folder
            if (Assembly.GetExecutingAssembly().Location != "") Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            IDCIApplication idciaParent;
            try {
                var IsConsoleKeyAvailable = Console.KeyAvailable ;
                g_IsConsoleOwned = true ;
            }
            catch ( InvalidOperationException ) {
                Console.SetOut( StreamWriter.Null ) ;
            }

            // only the root module clears the screen
            idciaParent = AppDomain.CurrentDomain.GetData( "DDSParentApp" ) as IDCIApplication ;
            if ((idciaParent == null) && DDSConfiguration.compareExeConfigParam("StartupClearScreenOn",1,-1) == 0) {
                if (g_IsConsoleOwned) {
                    Console.Clear();
                }
            }

            var app = new EntryPoint.MyCommonProgram();
            var o = App.Run( app, asArg.Length > 0 ? asArg : new string[]{ "monitored" }, "log,diagnostics" ).Item ;
            Console.WriteLine("EntryPoint.Main(): done.\n\n");
        }

        public static void
        Console_CancelKeyPress( object sender, ConsoleCancelEventArgs e )
        {
            // Disposes the tray once and stops the module through exitProgram. The event's Cancel
            // flag is left false, so the process still terminates after the handler returns.
            Console.WriteLine( "Console_CancelKeyPress" ) ;
            if ( m_st != null ) {
                m_st.dispose( ) ;
                m_st = null ;
            }
            exitProgram( ) ;
        }

        public static bool exitProgram( )
        {
            // Execute normalizes m_RunMode to "bare" or "monitored". In bare mode the EP instance
            // is stopped directly; in monitored mode the LiveMonitor is. The method always returns
            // true, and it is also passed to the SystemTray as its exit callback.
            if ( "bare" == m_RunMode )
                EP.stop( ) ;
            else if ( "monitored" == m_RunMode )
                m_lm.stop( ) ;

            return true ;
        }

        // infinite lifetime for remoting
        public override object InitializeLifetimeService( )
        {
            // A null lease means the remoting lifetime of this object never expires.
            return null ;
        }

        #region member
        /// <summary>
        /// These flags are volatile because the status handler and the main task thread write them
        /// while start() or the load command read them on other threads.
        /// </summary>
        private volatile int m_StartingALLCou = 0;
        private volatile bool m_IsEPDisposing = false;
        private volatile bool m_IsMainTaskReady = false;
        // the last module loaded reported FAILED (or was not found) instead of STARTING
        private volatile bool m_IsModuleFailed = false;

        /// <summary>
        /// Both events are only set by the admin console's onError handler.
        /// </summary>
        private AutoResetEvent m_arePAMConsoleCommandFinished = new AutoResetEvent(false);
        private AutoResetEvent m_arePAMConsoleCommandStarted = new AutoResetEvent(false);

        private static bool g_IsConsoleOwned = false ;

        /// <summary>
        /// Backing store for the string indexer; Execute fills it and init() and start() read it.
        /// </summary>
        private Hashtable m_htParam = new Hashtable( ) ;
        #endregion

        #region class instances

        //register to common entry point ...
        private AutoResetEvent m_areSyncMod = new AutoResetEvent( false ) ;

        private bool m_IsConsoleStop = false ;
        #endregion

        #region IDCITask
        #region IDCITask method
        /// <summary>
        /// Not part of the start-up path; it returns true without doing anything.
        /// </summary>
        public virtual bool execute( )
        {
            return true ;
        }

        /// <summary>
        /// Reads back the values Execute stored: StartMode, RunMode and the parsed startup
        /// arguments. The two mode fields are static and only filled while empty, so the first
        /// values set in an AppDomain are kept.
        /// </summary>
        public virtual bool init( )
        {
            if ( string.IsNullOrEmpty( m_StartMode ) )
                m_StartMode = this[ "StartMode" ].ToString() ;

            if ( string.IsNullOrEmpty( m_RunMode ) )
                m_RunMode = this[ "RunMode" ] as string ;

            m_mcsa = this[ "MyCommonStartupArgs" ] as MyCommonStartupArgs ;

            return true ;
        }

        public virtual void suspend( )
        {
        }

        public virtual void resume( )
        {
        }

        /// <summary>
        /// Runs only once: m_IsEPDisposing is set even when there is no main task, so later calls
        /// return at once. The MAE server is stopped first, then the admin console, then the main
        /// task, and each reference is cleared.
        /// </summary>
        public virtual void stop( )
        {
            if ( m_IsEPDisposing ) return ;
            m_IsEPDisposing = true ;

            if ( m_idcitMain == null ) {
                if ( !IsRootDDSModule )
                    Console.Out.WriteLine( "EntryPoint.stop(): null object can't be stopped ! (Normally the stop() had been called)" ) ;

                return ;
            }

            var sAppName = m_idcitMain.ConfigInfo.ApplicationName ;

            // stopping MAE server and DDS Admin Console ...
            if ( m_iddssMAE != null ) {
                m_iddssMAE.stop( ) ;
                m_iddssMAE = null ;
            }

            if ( m_iddscoAdmin != null ) {
                m_iddscoAdmin.stop( true ) ;
                m_iddscoAdmin = null ;
            }

            if ( m_idcitMain != null ) {
                m_idcitMain.stop( ) ;
                m_idcitMain = null ;
            }
        }
        public virtual void waitFor( )
        {
            // this code shouldn't be invoked at any time
            throw new Exception( "not implemented!" ) ;
        }

        public virtual bool Down
        {
            set { throw new Exception( "not implemented!" ) ; }
        }
        #endregion

        #region IDCITask method
        /// <summary>
        /// Forwards the event to the main task and returns the task's status after the change; it
        /// returns null when no main task exists.
        /// </summary>
        public string changeClientStatus( string sEvent )
        {
            if ( m_idcitMain != null ) {
                // chaged the state
                m_idcitMain.changeStatus( sEvent ) ;

                return m_idcitMain.CurrentStatus ;
            }

            return null ;
        }

        public event DCIAppSelfEventHandler OnSelfAppStatusChanged ;

        public bool changeStatus( string sEvent )    // state driving by event
        {
            throw new Exception( "not implemented!" ) ;
        }

        /// <summary>
        /// A plain stored value; the loader's own status is not driven by changeStatus.
        /// </summary>
        public string CurrentStatus
        {
            get { return sCurrentStatus ; }
            set { sCurrentStatus = value ; }
        }

        public IDCITask LoaderTask
        {
            get { throw new Exception( "not implemented!" ) ; }
            set { throw new Exception( "not implemented!" ) ; }
        }

        public IDCIApplication ParentApplication { get; set; }

        public bool IsConsoleMessageShown { get { throw new Exception( "not implemented!" ) ; } set { } }

        /// <summary>
        /// Follows ParentApplication links until one is null. For example, main task A with parent
        /// B, where B has no parent, gives B. It returns null when the main task is not an
        /// IDCIApplication.
        /// </summary>
        public IDCIApplication RootApplication
        {
            get
            {
                var idcia = m_idcitMain as IDCIApplication ;
                if ( idcia == null ) return null ;

                while ( true ) {
                    if ( idcia.ParentApplication == null ) break ;
                    idcia = idcia.ParentApplication ;
                }

                return idcia ;
            }
        }

        /// <summary>
        /// True whenever this domain has no DDSParentApp slot set; the disconnect-parent command
        /// clears the slot, so the module reads as root afterwards.
        /// </summary>
        public static bool IsRootDDSModule { 
            get { return ( AppDomain.CurrentDomain.GetData( "DDSParentApp" ) == null ) ; } 
        }

        /// <summary>
        /// On Mono, the service check is whether this process was started by mono-service.exe. On
        /// Windows, it is true only when the DCI_DDS_V3 service is start-pending or running, and
        /// false when the service is absent.
        /// </summary>
        public static bool IsDDSServiceRunning
        {
            get
            {
                // Mono lists no services: there the DDS service is this very process, run by mono-service
                if ( Type.GetType( "Mono.Runtime" ) != null ) return Environment.GetCommandLineArgs( ).Any( s => s.EndsWith( "mono-service.exe" ) ) ;
                foreach ( ServiceController sc in ServiceController.GetServices( ) ) {
                    if ( sc.ServiceName == "DCI_DDS_V3" )
                        return sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.Running ;
                }

                return false ;
            }
        }

        public object this[ string sKey ]
        {
            get { return m_htParam.ContainsKey( sKey ) ? m_htParam[ sKey ] : null ; }
            set { m_htParam[ sKey ] = value ; }
        }
        #endregion

        /// <summary>
        /// Created on first use with the default implementation unless a different one was
        /// assigned; runDDSAppTask passes it to the main task.
        /// </summary>
        public IDCIProcessLife DCIProcessLife
        {
            get
            {
                if ( m_DCIProcessLife == null ) m_DCIProcessLife = new DefaultDCIProcessLife( this ) ;
                return m_DCIProcessLife ;
            }
            set { m_DCIProcessLife = value ; }
        }

        private class DefaultDCIProcessLife : DCIProcessLifeBase
        {
            private IDCITask m_idcit ;

            public DefaultDCIProcessLife( IDCITask idcit )
            {
                m_idcit = idcit ;
            }

            public override void onHeartBeating( )
            {
                // Unless heartbeats are silenced, prints a timestamp, the AppName parameter ("."
                // when missing or empty) and the AppDomain id.
                if ( !IsBeatingSilent ) {
                    var sAppName = "." ;
                    if ( m_idcit != null ) sAppName = m_idcit[ "AppName" ] as string ;
                    if ( string.IsNullOrEmpty( sAppName ) ) sAppName = "." ;

                    Console.WriteLine( $"{DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss,fff" )} NonMonitor.onHeartBeating({sAppName}/{AppDomain.CurrentDomain.Id})" ) ;
                }
            }

            /// <summary>
            /// Stops the EP instance of the current domain, not the task given to the constructor,
            /// and then prints the restart flag.
            /// </summary>
            public override void onTerminated( bool IsRestarted )
            {
                // invoke EP.stop() to down!
                EntryPoint.EP.stop( ) ;

                Console.WriteLine( "DefaultDCIProcessLife.onTerminated(): Monitored service is done: IsRestarted = " + IsRestarted ) ;
            }
        }

        /// <summary>
        /// Both static accessors go through EP, so they return the parent and configuration of the
        /// instance EP refers to.
        /// </summary>
        public static IDCIApplication getParentApplication( )
        {
            return EP.m_idciaDDSParentApp ;
        }

        public static IDCIConfiguration getConfiguration( )
        {
            return EP.m_ddsc ;
        }

        #region [static member]

        // singleton used in this entry point ....
        private static EntryPoint m_ep = null ;
        /// <summary>
        /// Created lazily on first access; start() also assigns itself here.
        /// </summary>
        public static EntryPoint EP { get { if ( m_ep == null ) m_ep = new EntryPoint( ) ; return m_ep ; } }

        /// <summary>
        /// Static fields are per AppDomain, so each child domain keeps its own start and run modes.
        /// </summary>
        private static string m_StartMode ;

        private static string m_RunMode ;

        // system tray
        private static SystemTray m_st = null ;

        private const string m_sUpgradeSubFolder = ".images\\" ;

        /// <summary>
        /// Goes through EP as well, so it returns the configuration of the domain's EP instance.
        /// </summary>
        public virtual IDCIConfiguration ConfigInfo { get { return getConfiguration( ) ; } }

        public string TaskRegID {
            get {
                throw new NotImplementedException("method is not implemented !");
            }

            set
            {
                throw new NotImplementedException("method is not implemented !");
            }
        }
        #endregion

        #region [member]
        // for parent-app command-queue
        private IPAMConsole m_iddscoAdmin = null ;

        // MAE command server
        private IDDSServer m_iddssMAE = null ;

        // mottos shown after console commands
        private ArrayList m_alFortunesMotto ;

        // parent application of this module
        private IDCIApplication m_idciaDDSParentApp = null ;

        // number of tasks to be started (main task and children)
        private int m_StartingALLTotalCou ;
        #endregion
        #endregion

        //==== member
        private IDCITask m_idcitMain = null ;
        private DDSConfiguration m_ddsc = null ;
        private IDCILog m_idcil = null ;
        //for DDSCore thread
        private Thread m_thdDDSApp = null ;

        // for monitor
        private static LiveMonitor m_lm;

        private MyCommonStartupArgs m_mcsa ;

        /// <summary>
        /// Each true argument sets its event; with both false nothing happens.
        /// </summary>
        public void setMAECompletedFlag( bool IsStarted, bool IsStopped ) {
            if ( IsStarted ) m_areMAEStartCmdFinished.Set( ) ;
            if ( IsStopped ) m_areMAEStopCmdFinished.Set( ) ;
        }

        //==== IDCITask state
        private IDCIProcessLife m_DCIProcessLife ;
        private string sCurrentStatus ;

        /// <summary>
        /// A ComLib App whose start-up arguments are required and parsed into a MyCommonStartupArgs
        /// object, with email on completion turned off.
        /// </summary>
        private class MyCommonProgram : App
        {
            public MyCommonProgram( )
            {
                Settings.ArgsAppliedToReciever = true ;
                Settings.ArgsRequired = true ;
                Settings.ArgsReciever = new MyCommonStartupArgs( ) ;
                Settings.SendEmailOnCompletion = false ;
            }

            /// <summary>
            /// Selects the environment ("prod" by default) and creates the log folder. The default
            /// log file is named log/&lt;yyyyMMdd_HHmmss&gt;_&lt;env type&gt;_&lt;app name&gt;.log,
            /// and the configuration is loaded from "&lt;env type&gt;.config" unless a file is
            /// given. In the root module it then handles the DDSCore.id file, unless
            /// AutoKillPreInstance_Disabled is 1.
            /// </summary>
            public override void Init( )
            {
                MyCommonStartupArgs commonArgs = Settings.ArgsReciever as MyCommonStartupArgs ;

                if ( string.IsNullOrEmpty( commonArgs.Envrionment ) ) Envs.Set( "prod" ) ;
                else Envs.Set( commonArgs.Envrionment ) ;

                Directory.CreateDirectory( "log/" ) ;
                if ( string.IsNullOrEmpty( commonArgs.LogFile ) )
                    commonArgs.LogFile = string.Format("log/{0}_{1}_{2}.log", DateTime.Now.ToString("yyyyMMdd_HHmmss"), Env.EnvType, commonArgs.AppName);
                Logger.Default.Append( new LogFile( "dds_log", commonArgs.LogFile ) ) ;

                Logger.IsEnabled( "dds_log", LogLevel.Info ) ;
                _log = Logger.Default ;

                if ( string.IsNullOrEmpty( commonArgs.Config ) ) Config.Init( Configs.LoadFiles( $"{Env.EnvType}.config" ) ) ;
                else Config.Init( Configs.LoadFiles( commonArgs.Config ) ) ;

                _config = Config.Current ;

                _emailer = new EmailService( _config, "EmailServiceSettings" ) ;

                if ( commonArgs.AppSetting_AutoKillPreInstance_Disabled != 1 ) {

                    bool bIsKillPreInstance = false ;
                    if (DDSConfiguration.compareExeConfigParam("AutoKillPreInstance", 1 , -1) == 0) bIsKillPreInstance = true ;

                    if ( IsRootDDSModule ) {

                        // kill the previous instance recorded in DDSCore.id, if required
                        if ( File.Exists( "DDSCore.id" ) ) {
                            StreamReader srIn = null ;
                            try {
                                srIn = File.OpenText( "DDSCore.id" ) ;
                                try {
                                    // The file's first line is read as a process id. A parse
                                    // failure, or a process that no longer exists, is only logged
                                    // as a warning.
                                    int nPID = int.Parse( srIn.ReadLine( ) ) ;
                                    if ( bIsKillPreInstance ) {
                                        Process prPreInstance = Process.GetProcessById( nPID ) ;
                                        // Only a process running the same executable file is
                                        // killed, so an unrelated process that now has the
                                        // recorded id is left alone.
                                        if ( prPreInstance.MainModule.FileName == Process.GetCurrentProcess( ).MainModule.FileName ) prPreInstance.Kill( ) ;
                                    }
                                }
                                catch ( Exception ex ) {
                                    Logger.Warn( this, ex, ex.Message ) ;
                                }
                            }
                            catch ( Exception ex ) {
                                Console.WriteLine( "unexpected EXP: opening DDSCore.id is failed (ignore):\n " + ex.StackTrace ) ;

                                Logger.Warn( this, ex, ex.Message ) ;
                            }
                            finally {
                                if ( srIn != null ) srIn.Close( ) ;
                            }
                        }

                        // record the PID of this instance
                        StreamWriter sw = null ;
                        try {
                            // This instance's process id is written for the next start-up to find;
                            // any write failure is ignored.
                            sw = new StreamWriter( File.OpenWrite( "DDSCore.id" ) ) ;
                            sw.WriteLine( Process.GetCurrentProcess( ).Id ) ;
                            sw.Close( ) ;
                        }
                        catch ( Exception ) {
                        }
                        finally {
                            if ( sw != null ) sw.Close( ) ;
                        }
                    }
                }
            }

            public override BoolMessageItem Execute( )
            {
                MyCommonStartupArgs commonArgs = Settings.ArgsReciever as MyCommonStartupArgs ;
                // An empty run mode becomes "monitored", and anything other than exactly
                // "monitored" or "bare" becomes "bare". The comparison is ordinal, so "Monitored"
                // turns into "bare".
                if ( string.IsNullOrEmpty( commonArgs.RunMode ) ) m_RunMode = "monitored" ;
                else {
                    m_RunMode = commonArgs.RunMode ;
                    if ( "monitored" != m_RunMode && "bare" != m_RunMode ) m_RunMode = "bare" ;
                }

                bool bStartAsService = false ;
                if (DDSConfiguration.compareExeConfigParam("StartMode", 1 , -1) == 0) bStartAsService = true;

                // Only the root module can run as a Windows service, and only when the StartMode
                // setting is on; otherwise the module runs in the console path below.
                if (IsRootDDSModule && bStartAsService) {
                    //---- ServicesToRun
                    ServiceBase[ ] ServicesToRun = new ServiceBase[ ] { new DCIServiceWrapper( m_RunMode, commonArgs ) } ;
                    ServiceBase.Run( ServicesToRun ) ;
                }
                else {
                    bool bConsoleWindowOff = false;
                    if (DDSConfiguration.compareExeConfigParam("ConsoleWindowOff",1,-1) == 0) bConsoleWindowOff = true;

                    bool bSystemTrayOff = false;
                    if (DDSConfiguration.compareExeConfigParam("SystemTrayOff",1,-1) == 0) bSystemTrayOff = true;

                    Console.CancelKeyPress += new ConsoleCancelEventHandler( EntryPoint.Console_CancelKeyPress ) ;

                    // The tray is only created for a root module; ConsoleWindowOff and
                    // SystemTrayOff turn its two parts off.
                    if ( IsRootDDSModule && !bStartAsService ) {
                        m_st = new SystemTray( !bConsoleWindowOff, !bSystemTrayOff, exitProgram, "http://wiki.example/mediawiki/index.php/", null ) ;
                    }

                    if ( "bare" == m_RunMode ) {
                        try {
                            // These keys are what init() and start() read back. StartMode is
                            // stored as false here, which whoami then prints.
                            EP[ "MyCommonStartupArgs" ] = commonArgs ;
                            EP[ "StartMode" ] = false ;
                            EP[ "RunMode" ] = m_RunMode ;
                            EP[ "SystemTray" ] = m_st ;
                            EP[ "AppName" ] = commonArgs.AppName;
                            EP.init( ) ;
                            // start() blocks until the main task ends, so the tray is only
                            // disposed after the module has finished.
                            EP.start( ) ;
                        }
                        catch ( Exception ex ) {
                            Console.WriteLine( "unknown exception is thrown:\n" + ex ) ;

                            // After an unexpected exception, it waits for a key so the message
                            // stays readable on the console.
                            Console.ReadKey( ) ;
                        }
                    }
                    else if ( "monitored" == m_RunMode ) {
                        // In monitored mode, the LiveMonitor drives the module instead of EP being
                        // called here.
                        m_lm = new LiveMonitor( false, m_RunMode, m_st, commonArgs ) ; 
                        m_lm.start( ) ;
                    }

                    // dispose systray-if it exists.
                    if ( m_st != null ) {
                        m_st.dispose( ) ;
                        m_st = null ;
                    }
                }

                // Both run modes and the service path end with a True result.
                _result = BoolMessageItem.True;
                return _result ;
            }

            public override void ShutDown()
            {
                // Only logs that the application is shutting down.
                Log.Info( "Shutting down" ) ;
            }
        }
    }
}
