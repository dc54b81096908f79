-- The core database, in its plainest form: the tables and columns that the web service and the
-- stand-ins read and write.
create table ConsoleUser (ConsoleUser_Idn INTEGER PRIMARY KEY, UserName TEXT, Administrator INT);
insert into ConsoleUser (ConsoleUser_Idn, UserName, Administrator) values (1, 'PUBLIC', 0);
create table ConsoleUserRight (ConsoleUser_Idn INT, Right_Idn INT, Level INT);
create table ConsoleUserGroup (Group_Idn INT, User_Idn INT);
create table ConsoleUserScope (ConsoleUser_Idn INT, Scope_Idn INT);
create table Scope (Scope_Idn INTEGER PRIMARY KEY, Name TEXT, ScopeType INT);
create table ScopeComputer (Scope_Idn INT, Computer_Idn INT);

create table Computer (Computer_Idn INTEGER PRIMARY KEY, DeviceName TEXT, DisplayName TEXT, Type TEXT, DeviceId TEXT, ScanType TEXT);
create table NetworkSoftware (NetworkSoftware_Idn INTEGER PRIMARY KEY, Computer_Idn INT, NicAddress TEXT);
create table Tcp (Tcp_Idn INTEGER PRIMARY KEY, Computer_Idn INT, NetworkSoftware_Idn INT, Address TEXT, HostName TEXT);
create table CompSystem (CompSystem_Idn INTEGER PRIMARY KEY, Computer_Idn INT, AssetTag TEXT);
create table UnmanagedNodes (UnmanagedNodes_Idn INTEGER PRIMARY KEY, NodeName TEXT, Computer_Idn INT);
create table ClientConfig (ClientConfig_Idn INTEGER PRIMARY KEY, Name TEXT, Settings IMAGE, OsType INT);
create table Query (Query_Idn INTEGER PRIMARY KEY, Name TEXT, QueryType INT, ConsoleUser_Idn INT);

create table Package (Package_Idn INTEGER PRIMARY KEY, Name TEXT, Description TEXT, Type INT, PrimaryFile TEXT);
create table DeliveryMethod (DeliveryMethod_Idn INTEGER PRIMARY KEY, Name TEXT, Description TEXT, Type INT);
create table AgentBehavior (AgentBehavior_Idn INTEGER PRIMARY KEY, BehaviorType INT, Guid TEXT);

create table Task (Task_Idn INTEGER PRIMARY KEY, TaskName TEXT, ConsoleUser_Idn INT, ScopeUser_Idn INT, Package_Idn INT, DeliveryMethod_Idn INT,
  TaskType INT, Cfg_Idn INT, Status TEXT, StartTime INT, RescheduleType INT, Recurrence TEXT, Wakeup INT, AlwaysRun INT, RunMode INT, ItemType INT, Template INT);
create table TaskMachine (Task_Idn INT, Computer_Idn INT, Status INT);
create table TaskQuery (Task_Idn INT, Query_Idn INT);
create table TaskSetting (Task_Idn INT, Name TEXT, Value TEXT);
create table AsyncTask (Task_Idn INT, Reserved1 TEXT, Reserved2 TEXT);
create table Snapin (Snapin_Idn INTEGER PRIMARY KEY, Name TEXT, ExeName TEXT, Params TEXT);
insert into Snapin (Name, ExeName) values ('Agent Configuration', 'AgentConfig.exe');
create table TaskConfig (Cfg_Idn INTEGER PRIMARY KEY, Snapin_Idn INT, Name TEXT, Params IMAGE);
create table Script (Script_Idn INTEGER PRIMARY KEY, FileName TEXT, ConsoleUser_Idn INT, Private INT);

create table Audit (Audit_Idn INTEGER PRIMARY KEY, UserName TEXT, Target TEXT, Category TEXT, Action TEXT, Details TEXT, Server TEXT, Time TEXT);
