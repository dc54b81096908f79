/*
 * Web service methods that authenticate the caller, check a permission, then read scheduled tasks,
 * packages, delivery methods and scripts into flat result structs. Private helpers turn a BNF
 * target string or an XML device list into computer ids and add them to a task; another helper
 * tests whether a machine is in a console user's scope. Each list method calls AuthenticateUser
 * first, and a null database or a failed CheckPermission leaves its result empty. Items are
 * gathered in an ArrayList inside a try block and copied to a typed array after the catch, so an
 * exception partway through returns what was already collected. Status methods read software
 * distribution and custom job tasks through TaskTable, and other task types through TaskApi.
 */
using System; 
using System.Reflection; 
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections; 
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Diagnostics;
 
using CyviVia.ManagementSuite;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;

namespace CyviVia.ManagementSuite.MBSDK
{
	public partial class MBSDK : System.Web.Services.WebService
	{
		#region Private and Protected helpers

    // these are used by the target machines stuff

    // get the machine ID's back from the BNF thingy
    private int[] GetMachinesFromBNF(string targets, CyviViaDatabase _database)
    {
      // Stays null unless at least one id is found, so callers test for null rather than for an
      // empty array.
      int[] returnResult = null;
      ArrayList machines = new ArrayList();

      // The three one-element arrays are boxed as object because GetSQL takes them by ref and may
      // replace them.
      object tables = new string[1] {""};
      object ColumnName = new string[1] {"Computer.ID"};
      object Values = new string[] {""};

      // convert from BNF if need be, 0 means let it manage its own transaction
      string sql = _database.IDal.GetSQL(_database.ConnectionString, targets, ref tables, ref Values, ref ColumnName, 0);

      // then get from the database
      if (sql != null)
      {
        
        // A null sql skips the query, and the method returns null.
        DataTable dataTable = _database.ExecuteDataTable(sql);
        foreach (DataRow row in dataTable.Rows)
        {
          // Only the first column of each row is read, and it is converted to the int computer id.
          int machineId = Convert.ToInt32(row[0]);
          machines.Add(machineId);
        }
        if (machines.Count > 0)
        {
          // ToArray(typeof(int)) gives an object that is cast to int[]. Every element must be a
          // boxed int, which Convert.ToInt32 above ensures.
          returnResult = (int[])machines.ToArray(typeof(int));
        }

      }      
      return returnResult;
     }

    // add machines to the task from BNF
    protected void AddMachinesFromBNF(CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task, string targets, CyviViaDatabase _database)
    {
      // get the machines
      int[] machineIds = GetMachinesFromBNF(targets, _database);

      // if it has machines
      if (machineIds != null)
      {
        // add machines
        task.AddMachines(machineIds);
      }
    }

    // add machines to the task form BNF with task ID
    protected void AddMachinesFromBNF(int taskID, string targets, CyviViaDatabase _database)
    {
      // get the machines
      int[] machineIds = GetMachinesFromBNF(targets, _database);

      // if it has machines
      if (machineIds != null)
      {
        // The task is only known by id here, so each machine is added to it separately through
        // TaskApi.
        TaskApi taskApi = new TaskApi();
        for (int i = 0; i < machineIds.Length; i++)
        {
          taskApi.AddMachineToTaskWithObjid(taskID, machineIds[i]);
        }
      }
    }

    // get the machine ID's back from the XML thingy
    private int[] GetMachinesFromXML(string targets, CyviViaDatabase _database)
    {
      // The result is null when no device matches, the same contract as GetMachinesFromBNF.
      int[] returnResult = null;
      ArrayList machines = new ArrayList();

      XmlDocument parsedXml = new XmlDocument();
      parsedXml.PreserveWhitespace = true;
      // LoadXml throws on malformed or null targets, and the exception goes to the caller.
      parsedXml.LoadXml(targets);
      // The document element is the machine list, after any declaration or whitespace.
      XmlNode machinesNode = parsedXml.DocumentElement;

      // Each child's InnerText is used as a DeviceId. With PreserveWhitespace on, whitespace text
      // nodes are children too and produce lookups that are passed to the query like any other
      // text.
      XmlNodeList machineList = machinesNode.ChildNodes;
      foreach (XmlNode node in machineList)
      {
        // One parameterized query runs per child node. A device id with no Computer row adds
        // nothing, and several matching rows add several ids.
        DataTable idTable = _database.ExecuteDataTableP( "select Computer_Idn from Computer where DeviceId = ? ", new object[] { node.InnerText } );
        foreach (DataRow row in idTable.Rows)
        {
          machines.Add(Convert.ToInt32(row[0]));
        }
      }

      if (machines.Count > 0)
      {
        returnResult = (int[])machines.ToArray(typeof(int));
      }

      return returnResult;
    }

    // add machines to the task from XML
    private void AddMachinesFromXML(CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task, string targets, CyviViaDatabase _database)
    {
      // get the machines
      int[] machineIds = GetMachinesFromXML(targets, _database);

      // if it has machines
      if (machineIds != null)
      {
        // add machines
        task.AddMachines(machineIds);
      }
    }

    // add machines to the task from XML with task ID
    protected void AddMachinesFromXML(int taskID, string targets, CyviViaDatabase _database)
    {
      // get the machines
      int[] machineIds = GetMachinesFromXML(targets, _database);

      // if it has machines
      if (machineIds != null)
      {
        // Mirrors the BNF overload that takes a task id: machines are added one at a time by
        // computer id.
        TaskApi taskApi = new TaskApi();
        for (int i = 0; i < machineIds.Length; i++)
        {
          taskApi.AddMachineToTaskWithObjid(taskID, machineIds[i]);
        }
      }
    }
    
		private void AddTaskToAsync( string reserved, int TaskId, CyviViaDatabase _database )
		{
			// reserved is expected to be two comma-separated values, for example "a,b", giving
			// resArray[0] = "a" and resArray[1] = "b". With fewer parts, resArray[1] throws, and a
			// null reserved throws on Split.
			string[] resArray = reserved.Split( new char[]{','} );
			try
			{
				// The delete and the insert share one transaction, so the task's async entries are
				// replaced as a unit.
				_database.BeginTransaction();
				// Existing entries for TaskId are cleared first, so a repeat call doesn't leave
				// duplicates.
				_database.ExecuteNonQueryP( _DeleteAsyncEntries, new object[] { TaskId } );
				_database.ExecuteNonQueryP( _InsertAsyncEntries, new object[] { TaskId, resArray[0], resArray[1] } );
				_database.CommitTransaction();
			}
			catch
			{
				// Any failure rolls back and goes on to the caller.
				_database.RollbackTransaction();
				throw;
			}
		}

		#endregion

		#region APIs
    
    /*
      LIST METHODS
    */

    [WebMethod(EnableSession=true,
     Description=  "GetDeliveryMethod will return a SwdDeliveryMethod object describing the software distribution delivery method.")]    
    public SwdDeliveryMethod GetDeliveryMethod(int taskId)
    {
      // Stays null if authentication fails, and the caller then gets an SwdDeliveryMethod with no
      // fields set.
      CyviVia.ManagementSuite.SoftwareDistribution.Business.DeliveryMethod method = null;

      SwdDeliveryMethod result = new SwdDeliveryMethod();
      CyviViaDatabase _database;
      _database = AuthenticateUser();
      if (_database != null)
      {
        // get the task
        CyviVia.ManagementSuite.Data.TASK_DATA taskData = CyviVia.ManagementSuite.Data.Task.Find( _database, taskId );

        // The delivery method id stored on the task record selects the method that is described.
        method = GetDeliveryMethodByID(taskData.deliverymethodid, _database);
      }
      
      if (method != null )
      {
        result.DeliveryName = method.Name;

        // The internal method type is mapped through GetDeliveryType to the form exposed by the
        // service.
        result.DeliveryType = GetDeliveryType(method.Type);

        result.DeliveryDescription = method.Description; 
      }

      return result;      
    }
    
  	/// <summary>
  	/// The argument is upper-cased, so "msi" and "MSI" are treated the same.
  	/// </summary>
  	[WebMethod(EnableSession=true,
  		Description=  "ListDistributionPackages will return all packages specified by type. The default value is \"ALL\" for all packages. The types are MSI for MSI packages, SWD for CyviVia Software Distribution Packages, EXEC for executable files, BATCH for batch files, and MAC for Macintosh packages")]	 
  	public DistributionPackageList ListDistributionPackages( string PkgType ) 
    {              
      // ToUpper runs before the try block, so a null PkgType throws to the caller instead of being
      // logged.
      string lType = PkgType.ToUpper();

      System.Collections.ArrayList array = new System.Collections.ArrayList();
      
      try
      {		
        CyviViaDatabase _database;
        _database = AuthenticateUser();
        if ( _database != null && CheckPermission( 18, 0 ) )
        {
          PackageTypes pkgTypes;
          // Both "ALL" and a zero-length string load every package.
          if ( lType == "ALL" || lType.Length == 0)
          {
            pkgTypes = new PackageTypes();
            Package[] pkgs = pkgTypes.LoadAllPackages();
            foreach( Package p in pkgs )
            {
        			// DistributionPackage is declared without new, so each field is assigned
        			// before the value is boxed into the ArrayList.
        			DistributionPackage _pkg;
              _pkg.PackageName = p.Name;
              _pkg.PackageDescription = p.Description;
              _pkg.PackageType = GetPkgTypeString( p.Type );
              _pkg.PackagePrimaryFile = p.PrimaryFile;
              array.Add( _pkg );
            }
          }
          else
          {
            // Any other string goes through GetPkgType, and packages are read by index from a
            // PackageTypes built for that one type.
            TYPES pkgType = GetPkgType( lType );
            pkgTypes = new PackageTypes( pkgType );

            for( int i=0; i < pkgTypes.GetPackageCount(); i++ )
            {
              Package p = pkgTypes.GetPackageTurbo( i );
              DistributionPackage _pkg;
              _pkg.PackageName = p.Name;
              _pkg.PackageDescription = p.Description;
              _pkg.PackageType = GetPkgTypeString( p.Type );
              _pkg.PackagePrimaryFile = p.PrimaryFile;
              array.Add( _pkg );
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log("Exception in ListDistributionPackages(), Message = " + ex.Message);
      }	 
      array.TrimToSize();
  		// Runs after the catch, so on an exception the caller gets the packages collected before
  		// it, with count matching the array length.
  		DistributionPackage[] Packages = new DistributionPackage [array.Count];
  		for( int i=0; i<array.Count; i++ )
  			Packages[i] = (DistributionPackage) array[i];

      DistributionPackageList PackageList;
      PackageList.DistributionPackages = Packages;
      PackageList.count = array.Count;

      // Forces a full garbage collection before the result is returned; the other list methods do
      // the same.
      System.GC.Collect();
      return(PackageList);
    }      

  
    [WebMethod(EnableSession=true,
    Description=  "ListDeliveryMethod will return all delivery methods specified by deliverytype." +
    "For all delivery methods set deliverytype to an empty string. The DeliveryType can be PUSH for regular software distribution, PULL for policy " +
    " distribution, PUSHANDPULL for both, and MULTICAST for MULTICAST methods.")]
    public DeliveryMethodList ListDeliveryMethod(string DeliveryType)
    {      
      // As with packages, a null DeliveryType throws here, outside the try block.
      string lType = DeliveryType.ToUpper();
      
      System.Collections.ArrayList array = new System.Collections.ArrayList();
      try
      {	

        CyviViaDatabase _database	;
        _database = AuthenticateUser();
        // Delivery methods need a different permission number than packages and tasks.
        if (_database != null && CheckPermission( 16, 0 ) )
        {
          System.Collections.ArrayList methods = new System.Collections.ArrayList();

          if ( lType == "ALL" || lType.Length == 0)
          {
            DeliveryMethodTypes methodTypes;
            // For "ALL" or an empty type, the DELIVERY_METHODS values 0 through 4 are each cast
            // and queried in turn, and their methods are appended in that order.
            for(int i=0;i<5;i++)
            {
              DELIVERY_METHODS methodType = (DELIVERY_METHODS)i;
              methodTypes = new DeliveryMethodTypes(_database.ConnectionString,methodType ); 

              System.Collections.ArrayList list = methodTypes.GetMethods();
              foreach(DeliveryMethod method in list)
      				{
                methods.Add(method);
              }                
            }
          }
          else
          {
            // A named type is mapped by GetDeliveryTypeFromString, and only that one type is
            // queried.
            DELIVERY_METHODS methodType = GetDeliveryTypeFromString(lType);
            DeliveryMethodTypes methodTypes = new DeliveryMethodTypes(_database.ConnectionString, methodType );             
            System.Collections.ArrayList list = methodTypes.GetMethods();
            foreach(DeliveryMethod method in list)
            {
                methods.Add(method);
            }              
          }

          // Each DeliveryMethod is copied into an SwdDeliveryMethod struct with its type passed
          // through GetDeliveryType.
          for( int i=0; i < methods.Count; i++ )
          {
            DeliveryMethod method = (DeliveryMethod) methods[i];
			  SwdDeliveryMethod _method;
            _method.DeliveryName = method.Name;
            _method.DeliveryType = GetDeliveryType(method.Type);
            _method.DeliveryDescription = method.Description;
            array.Add( _method );
          }
        }
      }
      catch (Exception ex)
      {
        // The format string takes DeliveryType as its {0} argument, and the exception message is
        // joined to the text.
        Log("Exception in ListDeliveryMethod() with DeliveryType = {0}, Message = " + ex.Message, DeliveryType);
      }	 
      array.TrimToSize();
  		SwdDeliveryMethod[] Methods = new SwdDeliveryMethod[array.Count];
  		for(int i=0;i<array.Count;i++)
  			Methods[i] = (SwdDeliveryMethod) array[i];

      DeliveryMethodList methodsList;
      methodsList.DeliveryMethods = Methods;
      methodsList.count = array.Count;
      System.GC.Collect();
      return(methodsList);
    }        
    
    [WebMethod(EnableSession=true,
      Description=  "ListCustomScripts will return all available scripts to logged-on user. The script type will be CUSTOM or OSD scripts")]
    public ScriptList ListCustomScripts()
    {
      System.Collections.ArrayList array = new System.Collections.ArrayList();
      try
      {		        
        CyviViaDatabase _database;
        _database = AuthenticateUser();
        if ( _database != null && CheckPermission( 19, 0 ) )
        {
         	// get a list of all the script files
          System.Collections.Specialized.HybridDictionary scriptsFiles = GetFileScripts();

          // fix scripts
          FixScriptsInDb( scriptsFiles );

          foreach (string key in scriptsFiles.Keys)
          {
            // Scripts the current user can't see are skipped by key.
            if ( UserShouldSeeScript( key, _database.IDal.UserID ) )
            {
        			// The settings file has the script key's name under the setup path's scripts
        			// folder, with the extension changed to .ini. For example, key "deploy.xyz"
        			// gives scripts\deploy.ini.
        			Script _script;                     
              // field for .ini file
              string scriptFileName = System.IO.Path.ChangeExtension(System.IO.Path.Combine(System.IO.Path.Combine(ManagementSuite.Data.DB.SetupPath, "scripts"), key ), ".ini");
              const int capacity = 256;
              StringBuilder buffer = new StringBuilder(capacity);
            
              _script.ScriptName = key;

              // if the OSDPLUG entry is present then script is OSD            
              bool plug = (GetPrivateProfileString("OWNER", "OSDPLUG", "", buffer, (uint)buffer.Capacity, scriptFileName) != 0);
              // GetPrivateProfileString returns the number of characters it copied. A nonzero
              // count means the OWNER section has an OSDPLUG value, which marks the script OSD;
              // otherwise it is CUSTOM.
              if ( plug )
                _script.ScriptType = "OSD";
              else
                _script.ScriptType = "CUSTOM";                              
              
          		array.Add( _script );
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log("Exception in ListCustomScripts(), Message = " + ex.Message);
      }			       

  		array.TrimToSize();

      Script[] Scripts = new Script[array.Count];
  		for(int i=0;i<array.Count;i++)
  			Scripts[i] = (Script) array[i];

      ScriptList scriptList;
      scriptList.Scripts = Scripts;
      scriptList.count = array.Count;
      
      System.GC.Collect();
      return( scriptList );
    }

    [WebMethod(EnableSession=true,
     Description=  "ListTasksSpecified will return all scheduled tasks available to the logged on user based on the types passed in.")]    
    public ScheduledTaskList ListTasksSpecified( TaskTypeExternal taskTypes )
    {
      System.Collections.ArrayList array = new System.Collections.ArrayList();

      try 
      {	
        CyviViaDatabase _database;
        _database = AuthenticateUser();

        if ( _database != null && CheckPermission( 18, 0 ) )
        {
          // TaskTable is built for the authenticated user id, so AllTasks holds only that user's
          // tasks.
          TaskTable tt = new TaskTable( _database.IDal.UserID );

          CyviVia.ManagementSuite.SoftwareDistribution.Business.Task[] tasks = tt.AllTasks;
          foreach( CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task in tasks )
          {
            // The first chain stops at its first match. The Security and Patch Manager and Vulscan
            // test is reached only when no earlier clause matched.
            bool addToArray = false;
            // all?
            if(taskTypes.All)
            {
              addToArray = true;
            }
            else if( task.IsSoftwareDistribution && taskTypes.SoftwareDistribution)
            {
              addToArray = true;
            }
            
            else if( task.IsAdvanceAgent && taskTypes.AdvancedAgent )
            {
              addToArray = true;
            }
            else if( task.IsClientConfig  && taskTypes.ClientConfig )
            {
              addToArray = true;
            }
            else if( task.IsCustjob  && taskTypes.CustJob)
            {
              addToArray = true;
            }
            else if( task.IsRestoreClientRecords  && taskTypes.RestoreClientRecords )
            {
              addToArray = true;
            }              
            else if (taskTypes.SecurityAndPatchManager || taskTypes.Vulscan)
            {
              // Either flag includes a task whose client policy item type is one of the two
              // vulnerability scan kinds; a missing policy or missing policy info skips it.
              if (task._eTask.ClientPolicy != null)
              {
                if (task._eTask.ClientPolicy.PolicyInfo != null)
                {
                  ManagementSuite.Data.PolicyItemType eType = task._eTask.ClientPolicy.PolicyInfo.ItemType;
                  if (eType == ManagementSuite.Data.PolicyItemType.eSemanticVulScan || eType == ManagementSuite.Data.PolicyItemType.eAnyVulScan)
                  {
                    addToArray = true;
                  }

                }

              }
            }
            // Server provisioning and UDD are tested in a second chain, so they can still set
            // addToArray after the first chain has run.
            if( task.IsServerProvisioning  && taskTypes.ServerProvisioning )
            {
              addToArray = true;
            }
            else if( task.IsUDD  && taskTypes.UDD )
            {
              addToArray = true;
            }
            
            if(addToArray)
            {
              ScheduledTask scheduledTask = new ScheduledTask();
              scheduledTask.TaskID = task.Id;
              scheduledTask.TaskName = task.Name;
              
              // Custom jobs get a script name and software distribution tasks get a package name;
              // the delivery method name is always the literal "Deprecated".
              if( task.IsCustjob )
              {
                scheduledTask.ScriptName = tt.GetTaskScriptName( task.Id );
              }
              else if ( task.IsSoftwareDistribution )
              {
                SoftwareDistributionTask swdTask = (SoftwareDistributionTask) tt.GetSoftwareDistributionTask( task.Id );
                scheduledTask.PackageName = swdTask.Package.Name;
                scheduledTask.DeliveryMethodName = "Deprecated";
              }

              scheduledTask.Status = task.Status;
              // GetRecurring builds the recurrence text from the task, and StartTime is formatted
              // with the server's current culture.
              scheduledTask.Recurring = GetRecurring( task );
              scheduledTask.StartTime = task.StartTime.ToString();
              scheduledTask.AllTargetCount = task.AllTargetsCount;
              scheduledTask.CompletedTargetCount = task.CompletedTargetsCount;
              scheduledTask.FailedTargetCount = task.FailedTargetsCount;

              array.Add(scheduledTask);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Errors are logged, and whatever tasks were collected before the exception are still
        // returned.
        Log("Exception in ListSWDTasks(), Message = " + ex.Message);
      }


      array.TrimToSize();

      ScheduledTask[] ScheduledTasks = new ScheduledTask[array.Count];
      for(int i=0;i<array.Count;i++)
        ScheduledTasks[i] = (ScheduledTask) array[i];

      ScheduledTaskList scheduledTaskList;
      scheduledTaskList.ScheduledTasks = ScheduledTasks;
      scheduledTaskList.count = array.Count;
      
      System.GC.Collect();
      return(scheduledTaskList);
    }
    [WebMethod(EnableSession=true,
      Description=  "ListSWDTasks will return all scheduled tasks available to the logged on user.")]    
    public ScheduledTaskList ListSWDTasks()
    {
      // Only the SoftwareDistribution and CustJob flags are set, so the filter in
      // ListTasksSpecified decides which tasks are returned.
      TaskTypeExternal types = new TaskTypeExternal();
      types.SoftwareDistribution = true;
      types.CustJob = true;
      return this.ListTasksSpecified(types);
    }

     /// <summary>
     /// Builds a ScheduledTask for types that have no stats in the task log; an exception is logged
     /// and returns a partly filled object.
     /// </summary>
     private ScheduledTask GetNonSDTaskData( CyviViaDatabase _database, int TaskID )
    {
      ScheduledTask aTask = new ScheduledTask();
      try
      {
        int Attempted=0, Completed=0, Failed=0;
        TaskMachine.GetTaskMachineStats(_database, TaskID, out Attempted, out Completed, out Failed);
        // The total is the sum of the three counts. For example, 3 attempted, 5 completed and 2
        // failed give AllTargetCount 10.
        aTask.AllTargetCount = Attempted + Completed + Failed;
        aTask.CompletedTargetCount = Completed;
        aTask.FailedTargetCount = Failed;


        TaskApi taskApi = new TaskApi();
        TASK_DATA taskData;
          taskData = new TASK_DATA();

        taskApi.FindTask(TaskID,  out taskData);
        aTask.TaskID = taskData.taskid;
        aTask.TaskName = taskData.taskName;
        // These task types have no recurrence string, and StartTime comes from the last start time
        // converted from time_t.
        aTask.Recurring = null;
        aTask.StartTime = ManagementSuite.Database.Database.TimeTToDateTime(taskData.timeLastStart).ToString();

      }
      catch (Exception ex)
      {
        Log(ex.Message);
      }

      return( aTask );
    }

    /// <summary>
    /// Returns a list with at most one entry for the device; if a lookup throws first, the list is
    /// empty.
    /// </summary>
    private ArrayList GetNonSDMachineList( CyviViaDatabase _database, int TaskID, string DeviceID )
    {
      TaskApi taskApi = new TaskApi();
      int computerId = 0;
      ArrayList returnData = new ArrayList();
      try
      {
        // returns the computer.ID using the device ID.
         taskApi.GetComputerObjid( _database, DeviceID, out computerId);


        // the Computer ID is used to find the all target in the 
         MACHINE_DATA machine = new MACHINE_DATA();
         // The computer id resolved from DeviceID above selects the task machine record.
         taskApi.GetTaskMachineDataTurboOnly(TaskID, computerId, out machine);
        TaskMachineData data = new TaskMachineData();
        data.GUID = machine.szDeviceID;
        data.Name = machine.szDisplayName;
        // Status is the numeric status as text, unlike the status string used for software
        // distribution tasks.
        data.Status = machine.iStatus.ToString();


        returnData.Add( data );
      
     	}
      catch (Exception ex)
      {
        Log(ex.Message);
      }
      

      return returnData;
    }


		[WebMethod(EnableSession=true,
	    Description=  "GetTaskStatusForMachine will return the result for a specific machine in the task.")]    
		public TaskMachineDataList GetTaskStatusForMachine( int TaskID, string DeviceID ) 
		{
			ArrayList array = new ArrayList();
			ScheduledTask scheduledTask = new ScheduledTask();
		  try 
			{
				CyviViaDatabase _database;
				_database = AuthenticateUser();
        if ( _database != null && CheckPermission( 18, 0 ) )
        {
          // Software distribution and custom job tasks are read through TaskTable, and any other
          // type falls to the non-SD helpers.
          TaskTable tt = new TaskTable( _database.IDal.UserID );

          CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task = tt.GetTask( TaskID );
          if(task.IsSoftwareDistribution || task.IsCustjob)
          {
            scheduledTask.TaskID = task.Id;
            scheduledTask.TaskName = task.Name;
            scheduledTask.Status = task.Status;
            if( task.IsCustjob ) 
            {
              scheduledTask.ScriptName = tt.GetTaskScriptName( task.Id );
            }
            else
            {
              SoftwareDistributionTask swdTask = (SoftwareDistributionTask) tt.GetSoftwareDistributionTask( task.Id );
              scheduledTask.PackageName = swdTask.Package.Name;
              scheduledTask.DeliveryMethodName = "Deprecated";
            }

            // get stats
            scheduledTask.AllTargetCount = task.AllTargetsCount;
            scheduledTask.CompletedTargetCount = task.CompletedTargetsCount;
            scheduledTask.FailedTargetCount = task.FailedTargetsCount;

            scheduledTask.Recurring = GetRecurring(task);
            scheduledTask.StartTime = task.StartTime.ToString();

            MACHINE_DATA[] machines = tt.GetMachines( TaskID );
            foreach( MACHINE_DATA machine in machines )
            {
              // The device id is compared with ==, an exact case-sensitive match, and the loop
              // stops at the first match.
              if( machine.szDeviceID == DeviceID )
              {
                TargetMachine targetMachine = new TargetMachine( _database.ConnectionString, machine, false, 0, "");
                TaskMachineData data = new TaskMachineData();
                data.GUID = machine.szDeviceID;
                data.Name = machine.szDisplayName;
                // Status is read through the Target base type from a TargetMachine built on the
                // machine record.
                data.Status = ((ManagementSuite.SoftwareDistribution.Business.Target)targetMachine).Status;
                array.Add( data );
                break;
              }
            }
          }
          else // this is the type that does not have stats in the task log.
          {
            // Both the task data and the machine list are replaced by the non-SD helpers.
            scheduledTask = GetNonSDTaskData(_database, TaskID) ;
            array = GetNonSDMachineList( _database, TaskID, DeviceID );
          }
        }
      }
			catch (Exception ex)
			{
        // This method traces the exception instead of calling Log, and still returns what was
        // collected.
        Trace.WriteLine(ex);
			}
			array.TrimToSize();
			TaskMachineData[] returnData = new TaskMachineData [array.Count];
			for(int i=0;i<array.Count;i++)
				returnData[i] = (TaskMachineData) array[i];

			    
      TaskMachineDataList returnMachineList;
      returnMachineList.DeviceData = returnData;
      returnMachineList.DeviceCount = array.Count;
      returnMachineList.TaskInfo = scheduledTask;
          
      System.GC.Collect();
      return(returnMachineList);
		}

		[WebMethod(EnableSession=true,
	    Description=  "GetTaskMachineStatus will return the result for each machine specified in the task.")]    
    public TaskMachineDataList GetTaskMachineStatus( int TaskID ) 
    {
			// Unlike GetTaskStatusForMachine, this lists every machine of the task whatever its
			// type, and sets Recurring and StartTime only for software distribution and custom
			// jobs.
			ArrayList array = new ArrayList();
			ScheduledTask scheduledTask = new ScheduledTask();
			try 
			{
				CyviViaDatabase _database;
				_database = AuthenticateUser();
        if ( _database != null && CheckPermission( 18, 0 ) )          
        {

          TaskTable tt = new TaskTable( _database.IDal.UserID );

          CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task = tt.GetTask( TaskID );
          // The null check covers only the basic fields. The type tests below still dereference
          // task, so a null there throws, is logged, and the caller gets empty results.
          if(task != null)
          {
            scheduledTask.TaskID = task.Id;
            scheduledTask.TaskName = task.Name;
            scheduledTask.Status = task.Status;
            scheduledTask.AllTargetCount = task.AllTargetsCount;
            scheduledTask.CompletedTargetCount = task.CompletedTargetsCount;
            scheduledTask.FailedTargetCount = task.FailedTargetsCount;

          }
          if( task.IsSoftwareDistribution || task.IsCustjob )
          {
            if( task.IsCustjob ) 
            {
              scheduledTask.ScriptName = tt.GetTaskScriptName( task.Id );
            }
            else
            {
              SoftwareDistributionTask swdTask = (SoftwareDistributionTask) tt.GetSoftwareDistributionTask( task.Id );
              scheduledTask.PackageName = swdTask.Package.Name;
              scheduledTask.DeliveryMethodName = "Deprecated";
            }

            scheduledTask.Recurring = GetRecurring(task);
            scheduledTask.StartTime = task.StartTime.ToString();
          }            

            MACHINE_DATA[] machines = tt.GetMachines( TaskID );

            foreach( MACHINE_DATA machine in machines )
            {
              // Each machine gets its own TargetMachine so that its status is read the same way as
              // in GetTaskStatusForMachine.
              TargetMachine targetMachine = new TargetMachine( _database.ConnectionString, machine, false, 0, "");
              TaskMachineData data = new TaskMachineData();
              data.GUID = machine.szDeviceID;
              data.Name = machine.szDisplayName;
              data.Status = ((ManagementSuite.SoftwareDistribution.Business.Target)targetMachine).Status;
              array.Add( data );
            }
        }
			}
			catch (Exception ex)
			{
				Log("Exception in GetTaskMachineStatus() TaskID = {0}, Message = " + ex.Message, TaskID);
			}
			array.TrimToSize();
			TaskMachineData[] returnData = new TaskMachineData [array.Count];
			for(int i=0;i<array.Count;i++)
				returnData[i] = (TaskMachineData) array[i];

			    
      TaskMachineDataList returnMachineList;
      returnMachineList.DeviceData = returnData;
      returnMachineList.DeviceCount = array.Count;
      returnMachineList.TaskInfo = scheduledTask;
      
      System.GC.Collect();
      return(returnMachineList);
    }
 
   [WebMethod(EnableSession=true,
    Description=  "GetTaskStatus will return the task result.")]     
    public ScheduledTask GetTaskStatus( int TaskID )
    {
			ScheduledTask scheduledTask = new ScheduledTask();

			try 
			{
				CyviViaDatabase _database;
				_database = AuthenticateUser();
        if ( _database != null && CheckPermission( 18, 0 ) )          
        {
          TaskTable tt = new TaskTable( _database.IDal.UserID );

          // Software distribution and custom jobs are read from the Task object, and other types
          // from GetNonSDTaskData.
          CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task = tt.GetTask( TaskID );
          // A null task throws here, is caught and logged, and the caller gets an empty
          // ScheduledTask.
          if(task.IsCustjob || task.IsSoftwareDistribution)
          {
            scheduledTask.TaskID = task.Id;
            scheduledTask.TaskName = task.Name;
            scheduledTask.Status = task.Status;
            scheduledTask.AllTargetCount = task.AllTargetsCount;
            scheduledTask.CompletedTargetCount = task.CompletedTargetsCount;
            scheduledTask.FailedTargetCount = task.FailedTargetsCount;
            if( task.IsCustjob ) 
            {
              scheduledTask.ScriptName = tt.GetTaskScriptName( task.Id );
            }
            else if ( task.IsSoftwareDistribution )
            {
              SoftwareDistributionTask swdTask = (SoftwareDistributionTask) tt.GetSoftwareDistributionTask( task.Id );
              scheduledTask.PackageName = swdTask.Package.Name;
              scheduledTask.DeliveryMethodName = "Deprecated";
            }

          scheduledTask.Recurring = GetRecurring(task);
          scheduledTask.StartTime = task.StartTime.ToString();
          
          }
          else
          {
            // The whole result is replaced, so fields set earlier are not kept.
            scheduledTask = GetNonSDTaskData(_database, TaskID) ;
          }
        }
			}
			catch (Exception ex)
			{
				Log("Exception in GetTaskStatus() TaskID = {0}, Message = " + ex.Message, TaskID);
			}	
			    
      System.GC.Collect();
      return(scheduledTask);
    }   
  
  #endregion		// APIs
  
  /// <summary>
  /// Verify user scope. Determines if the specified machine is in the specified user's scope.
  /// </summary>
  /// <param name="db">current database</param>
  /// <param name="iUserId">user to verify scope on</param>
  /// <param name="iMachineId">machine guid to verify</param>
  /// <returns>true if device is in user scope, false otherwise.</returns>
  private bool IsMachineInUserScope(CyviViaDatabase db, int iUserId, int iMachineId)
  {
    // Any exception, including a query failure, is logged and treated as out of scope.
    try
    {
      // get list of user groups
      string userGroups = string.Format("select cug.Group_Idn as GroupIDs from ConsoleUserGroup cug with (nolock) where cug.User_Idn = {0}", iUserId);

      // helper to determine if a list has rows
      Func<string, bool> HasResults = (string query) => db.ExecuteScalarP<Int32>(query) > 0;

      // helper to get a list of all groups the users is a member of
      Func<List<Int32>> GetUserGroups = () =>
      {
        // The user id is appended to the group ids. For example, groups 4 and 7 for user 12 join
        // to "4,7,12" for the IN lists below.
        var groups = (from DataRow row in db.ExecuteDataTable(userGroups).AsEnumerable()
                      select row.GetInt("GroupIDs")).ToList();

        // add the user ID to the groups
        groups.Add(iUserId);

        return groups;
      };

      // this will automatically include the user so no need to add specifically
      var ids = string.Join(",", GetUserGroups());

      // define our user-scope sql statement
      // ConsoleUserScope is the new layout used with software licensing
      string userScopeTypes = "select count(*) from ConsoleUserScope cus with (nolock) inner join Scope s with (nolock) on cus.Scope_Idn = s.Scope_Idn where cus.ConsoleUser_Idn in (" + ids + ") and s.ScopeType = 1";
      // The second query counts scopes held by the user or its groups that list this computer id,
      // so a count above zero puts the machine in scope.
      string userScopeMembers = "select count(*) from ConsoleUserScope cus with (nolock) inner join ScopeComputer sc with (nolock) on cus.Scope_Idn = sc.Scope_Idn " +
                                        string.Format("where cus.ConsoleUser_Idn in ({0}) and sc.Computer_Idn = {1}", ids, iMachineId);

      // if the user has the means then bypass all other tests
      if (HasResults(userScopeTypes)) return true;

      // test if the specified machine guid is in one of the user's scopes
      if (HasResults(userScopeMembers)) return true;

      // Reached only when both counts are zero.
      return false;
    }
    catch (Exception ex)
    {
      RollingLog.Log("Exception finding user scope in IsMachineInUserScope, exception was: " + ex.Message);
      return false;
    }
  }
	}    
}
