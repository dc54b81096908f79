using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Runtime.InteropServices;
using System.Xml;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;
using System.Web;
using System.Web.Services;
using System.Diagnostics;
using System.IO;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Sdk;
using CyviVia.Auditing.Proxy;
using Bnf = CyviVia.ManagementSuite.Database.Bnf;

namespace CyviVia.ManagementSuite.MBSDK
{
	public partial class MBSDK : System.Web.Services.WebService
	{
		#region Private

		/// <summary>
		/// Valid device types are:
		/// COMPUTER, WORKSTATION, SERVER
		/// MAC, POCKET PC, PALM, RIM
		///
		/// </summary>
		private bool IsValidType(string type)
		{
			bool bValid = false;

			string s = type.Trim().ToUpper();
			if(s.Equals("COMPUTER")    || s.Equals("WORKSTATION") || s.Equals("SERVER")
				|| s.Equals("MAC")      || s.Equals("POCKET PC")   || s.Equals("PALM")
				|| s.Equals("RIM") )
			{
				bValid = true;
			}

			return bValid;
		}

		private bool IsValidAddress(string ip)
		{

			ip = ip.Trim();
			bool bValid = true;

			try
			{
				char[] c ={'.'};
				String[] parts = ip.Split(c);

				// Convert.ToByte throws for anything outside 0 to 255, for an empty part such as
				// in "10..0.1", and for non-digits, so every such address ends in the catch below
				// and yields false.
				if(parts.Length != 4)
				{
					return false;
				}

				for(int i=0; i< 4; i++)
				{
					 if(Convert.ToByte(parts[i],10) < 0 || Convert.ToByte(parts[i],10) > 255 )
					{
						throw new Exception();
					}
				}
			}
			catch{bValid = false;}

			return bValid;
		}

		#endregion

		#region WebMethods
		/* All Web Methods should have a summary for the webservice*/

		/// <summary>
		///	<para>Description: Add computer adds the computer specified by the parameters.</para>
		///	<para>Parameters:  DeviceName - Represents the name of the computer you are wanting to add to your site. IpAddress - Dotted decimal Ip address of the device HostName - text version of the hostname. Type - Type of device, values can be COMPUTER, WORKSTATION,SERVER, RIM, MAC, POCKET PC, PALM MacAddress - Mac address in XX:XX:XX:XX:XX:XX format</para>
		///	<para>Returns:  If successful it will return  the computer_Idn</para>
		///	<para> General error is -1 </para>
		/// </summary>
		[WebMethod(EnableSession=true, Description="Add computer adds the computer specified by the parameters.Type can be COMPUTER ,WORKSTATION, SERVER, MAC, POCKET PC, PALM, RIM If successful it will return  the computer_Idn General error is -1" )]
		public int AddComputerEx( string deviceName, string type, string ipAddress, string IPName, string macAddress, string assetTag )
		{
			int computerIdn = -1;
			int NICComputerRefId = -1;

			try
			{
				// validate the input paramters
				if(deviceName.Length >0 && type.Length >0 && ipAddress.Length >0 && IPName.Length>0 && IsValidAddress(ipAddress) && IsValidType(type))
				{
					//Authenticate the User
					CyviViaDatabase _database = AuthenticateUser();
					if(_database != null)
					{
						#region Transaction
						// use a transaction to avoid potential for inserting enough records to make it appear a
						// a computer was created
						_database.BeginTransaction();
						try
						{
							// Add the  record to Computer
							computerIdn = _database.ExecuteInsert("Computer",new string[]{"DeviceName","DisplayName","Type","DeviceId","ScanType"},new object[]{deviceName,deviceName,type.ToUpper(),"UNASSIGNED","User Added"});

							// Add the net
							if (macAddress != null && macAddress.Length > 0)
							{
								// The NetworkSoftware id is kept because the Tcp row below refers
								// to it.
								NICComputerRefId = _database.ExecuteInsert("NetworkSoftware",new string[]{"Computer_Idn","NicAddress"},new object[]{computerIdn.ToString(),macAddress});
							}
							else
							{
								NICComputerRefId = _database.ExecuteInsert("NetworkSoftware",new string[]{"Computer_Idn"},new object[]{computerIdn.ToString()});
							}

							_database.ExecuteInsert("Tcp", new string[] {"Computer_Idn", "NetworkSoftware_Idn", "Address", "HostName"},
								                                        new object[] {computerIdn.ToString(), NICComputerRefId, IpAddressString.Pad(ipAddress), IPName} );

							// Add the AssetTag data
							if (assetTag != null && assetTag.Length > 0)
							{
								_database.ExecuteInsert("CompSystem",new string[]{"Computer_Idn","AssetTag"},new object[]{computerIdn.ToString(),assetTag});
							}

							_database.CommitTransaction();
						}
						catch(Exception e)
						{
							_database.RollbackTransaction();
							computerIdn = -1;
							Log(DateTime.Now.ToString() + " - Exception in  Add computer, Message = " + e.Message);
						}
						#endregion
					}
				}

			}
			catch(Exception e)
			{
				Log(DateTime.Now.ToString() + " - Exception in  Add computer, Message = " + e.Message);
			}

			System.GC.Collect();

			return computerIdn;
		}

		/// <summary>
		///	<para>Description: Add computer adds the computer specified by the parameters.</para>
		///	<para>Parameters:  DeviceName - Represents the name of the computer you are wanting to add to your site. Type - Type of device, values can be COMPUTER, WORKSTATION,SERVER, RIM, MAC, POCKET PC, PALM</para>
		///	<para>Returns:  If successful it will return  the computer_Idn</para>
		///	<para> General error is -1 </para>
		/// </summary>
		[WebMethod(EnableSession=true, Description="Add computer adds the computer specified by the parameters.Type can be COMPUTER ,WORKSTATION, SERVER, MAC, POCKET PC, PALM, RIM If successful it will return  the computer_Idn General error is -1" )]
		public int AddComputer( string deviceName, string type, string ipAddress, string IPName )
		{
			// Passing null for MAC address and asset tag skips the NIC address column and the
			// CompSystem insert.
			return AddComputerEx(deviceName, type, ipAddress, IPName, null, null);
		}

		/// <summary>
		///	<para>Description: Delete computer deletes the computer specified by the IP name.</para>
		///	<para>Parameters:  ipName - getting ip name is fully qualified</para>
		///	<para>Returns:  If successful it will return 1</para>
		///	<para>	If the computer does not exist it will return 2 </para>
		///	<para>	General error is -1 </para>
		/// </summary>
		[WebMethod(EnableSession=true, Description="Delete computer deletes the computer specified by the fully qualified IP Name. If successful it will return 1 If the computer does not exist 2 General error is -1" )]
		public int DeleteComputerByIPName( string ipName )
		{
			int rval = -1;

			try
			{
				// validate the input paramters
				if(Uri.CheckHostName(ipName) != UriHostNameType.Unknown)
				{
					//Authenticate the User
					CyviViaDatabase _database = AuthenticateUser();
					if(_database != null)
					{

						// verify that the computer exists in this dbase
						object selects = new string[] {""};
						object field_names = new string[] {CyviVia.ManagementSuite.Database.Bnf.Computer.ID, Bnf.Computer.DeviceName};
						object bnf = new string[] {""};
						string clause = String.Format("{0} = \"{1}\"", Bnf.Computer.Network.TcpIp.HostName, ipName);
						string SQLQuery = _database.IDal.GetSQL( _database.ConnectionString, clause, ref selects, ref bnf, ref field_names, 0);

						System.Data.DataRow oRow = _database.ExecuteRow(SQLQuery);
						if( oRow == null)
						{
							rval = 2;
						}
						else
						{

							// delete the row
							InternalDeleteComputer(Convert.ToInt32(oRow["Computer_Idn"]), _database);

							// The audit entry uses the device name read before the delete, since
							// the row no longer exists afterwards.
							AuditLDMS.Add(DBConsoleUser.CurrentUser.UserName, oRow["DeviceName"].ToString(), "Device", "Delete Device", oRow["DeviceName"].ToString(), _database.Server);

							rval = 1;
						}

					} // Authentication

				}
				else
				{
					rval=2;
				}

			}
			catch(Exception e)
			{
				Log(DateTime.Now.ToString() + " - Exception in  Delete computer, Message = " + e.Message);
			}

			System.GC.Collect();

			return rval;
		}

		/// <summary>
		///	<para>Description: Delete computer deletes the computer specified by its GUID</para>
		///	<para>Parameters:  GUID - Unique ID for the computer's device id</para>
		///	<para>Returns:  If successful it will return 1</para>
		///	<para>	If the computer does not exist it will return 2 </para>
		///	<para>	General error is -1 </para>
		/// </summary>
		[WebMethod(EnableSession=true, Description="Delete computer deletes the computer specified by the GUID. If successful it will return 1 If the computer does not exist 2 General error is -1" )]
		public int DeleteComputerByGUID( string GUID )
		{
			int rval = -1;

			try
			{

					//Authenticate the User
					CyviViaDatabase _database = AuthenticateUser();
					Guid deviceGuid;
					// A GUID that does not parse skips the lookup entirely and returns -1, not 2.
					if(_database != null && Guid.TryParse(GUID.Trim(), out deviceGuid))
					{

						// verify that the computer exists in this dbase
						object selects = new string[] {""};
						object field_names = new string[] {CyviVia.ManagementSuite.Database.Bnf.Computer.ID, Bnf.Computer.DeviceName};
						object bnf = new string[] {""};
						// The trimmed text is used in the clause; it has already passed
						// Guid.TryParse.
						string clause = Bnf.Computer.DeviceID + " = " + GUID.Trim();
						string SQLQuery = _database.IDal.GetSQL( _database.ConnectionString, clause, ref selects, ref bnf, ref field_names, 0);

						System.Data.DataRow oRow = _database.ExecuteRow(SQLQuery);
						if( oRow == null)
						{
							rval = 2;
						}
						else
						{

							// delete the row
							InternalDeleteComputer(Convert.ToInt32(oRow["Computer_Idn"]), _database);

							// The audit entry uses the device name read before the delete.
							AuditLDMS.Add(DBConsoleUser.CurrentUser.UserName, oRow["DeviceName"].ToString(), "Device", "Delete Device", oRow["DeviceName"].ToString(), _database.Server);

							rval = 1;
						}

					} // Authentication
			}
			catch(Exception e)
			{
				Log(DateTime.Now.ToString() + " - Exception in  Delete computer, Message = " + e.Message);
			}

			System.GC.Collect();

			return rval;
		}

		/// <summary>
		/// Delete a computer from the database
		/// </summary>
		private void InternalDeleteComputer(int computer_Idn, CyviViaDatabase _database)
		{
			// DeleteDevices takes an array by reference, so the single id is wrapped in one.
			ArrayList computers = new ArrayList();
			computers.Add(computer_Idn);
			object array = computers.ToArray();
			_database.IDal.DeleteDevices(_database.ConnectionString, ref array);
		}
		#endregion

		#region Client Configuration Web methods
		/// <summary>
		///	<para>Description: Returns a list of Client configurations.</para>
		///	<para>Parameters: None</para>
		///	<para>Returns:  If successful it will return a list of client configuration names</para>
		///	<para> If it is not successful it will return null </para>
		/// </summary>
		[WebMethod(EnableSession=true, Description="Returns a list of Client configurations. If successful it will return a list of client configuration names If it is not successful it will return null" )]
		public string[] GetClientConfigurations()
		{
			// Null means the user failed authentication or an error occurred; a table with no rows
			// gives an empty array instead.
			string[] results = null;

			try
			{
				ArrayList list = new ArrayList();

				//Authenticate the User
				CyviViaDatabase _database = AuthenticateUser();
				if(_database != null)
				{
					DataTable dataTable = _database.ExecuteDataTable(string.Format("select Name from ClientConfig"));
					results = new string[dataTable.Rows.Count];

					int i = 0;
					foreach(DataRow row in dataTable.Rows)
					{
						results[i] = row["Name"].ToString();
						i++;
					}
				}

			}
			catch(Exception e)
			{
				Log(DateTime.Now.ToString() + " - Exception in  Get client configuration, Message = " + e.Message);
			}

			System.GC.Collect();

			return results;
		}
		#endregion

		#region Agent Push including unmanaged web methods

		/// <summary>
		///	<para>Description: PushClientToUnmanaged will push the LDMS client to an unmanaged device</para>
		///	<para>Parameters:  unmanagedDeviceId - Represents the unmanaged Id of the device taken from an export or a response from another webmethod ClientConfigName - Represents the cconfiguration name to use to push the client TaskName - Name of the scheduled  task to config the agent else enter empty sting</para>
		///	<para>Returns:  If successful it will return the taskid</para>
		///	<para>	If it unable to create the task then it will return 1 </para>
		///	<para>	If it unable to find the client configuration then it will return 2 </para>
		///	<para> General error is -1 </para>
		/// </summary>
		[WebMethod(EnableSession=true, Description="PushClientToUnmanaged will push the LDMS client to an unmanaged device. If successful it will return the taskid If it unable to create the task then it will return a 1 If it unable to find the client configuration then it will return a 2 General error is -1" )]
		public int PushClientToUnmanaged( int unmanagedDeviceId, string clientConfigName, string taskName, string reserved )
		{
			int returnValue = -1;

			try
			{
				// Eventually should be able to support multiple devices but the task Api is not ready for this

				//Authenticate the User
				CyviViaDatabase _database = AuthenticateUser();
				// Without both authentication and the permission check the method returns -1.
				if(_database != null && CheckPermission(20, 2) )
				{
					TASK_DATA taskData = new TASK_DATA();

					// get the client configuration
					int cfgId = GetClientConfigurationID(_database, clientConfigName);
					if( cfgId != -1)
					{
						taskData.cfgid = cfgId;
						taskData.consoleuserid = _database.IDal.UserID;
						taskData.taskName = taskName;
						// add  the task
						returnValue = CyviVia.ManagementSuite.Data.Task.Add(_database, taskData);
						// Only a positive task id counts as created; anything else is reported as
						// 1.
						if(returnValue > 0)
						{
							int[] translatedId = null;
							// translate from unmanaged to managed
							UnManagedApi.TranslateUnManagedIds(_database, new int[] {unmanagedDeviceId}, out translatedId);

							// add the machine to the task
							TaskMachine.AddComputersToTask(_database, returnValue, translatedId, 4, 0);

							// start the task
							CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task = new CyviVia.ManagementSuite.SoftwareDistribution.Business.Task(returnValue, _database.IDal.UserID);
							task.StartNow(_database.CoreName)	;

							// A null reserved throws here and the caller gets -1, although the
							// task has already been started.
							if (reserved.Length > 0)
							{
								AddTaskToAsync(reserved, returnValue, _database);
							}
						}
						else
						{
							returnValue = 1;
						}
					}
					else
					{
						returnValue =2;
					}

				}
			}
			catch(Exception e)
			{
				returnValue = -1;
				Log(DateTime.Now.ToString() + " - Exception in  push client to unmanaged, Message = " + e.Message);
			}

			System.GC.Collect();

			return returnValue;
		}

		#endregion

		#region Private
		/// <summary>
		/// Get the task configuration Id for the named client configuration
		/// </summary>
		private int GetClientConfigurationID(CyviViaDatabase database, string clientConfigName)
		{
			// Only the first matching configuration row is used when names repeat.
			DataTable configTable = database.ExecuteDataTableP("select ClientConfig_Idn from ClientConfig where Name= ? ", new object[] {clientConfigName});
			if (configTable != null && configTable.Rows.Count > 0)
			{
				return AddTaskConfiguration(database, Convert.ToInt32(configTable.Rows[0]["ClientConfig_Idn"]), 1, false);
			}
			else
			{
				return -1;
			}
		}

		private int AddTaskConfiguration(CyviViaDatabase database, int clientConfigIdn, int productType, bool update)
		{
			// For client configuration 7 the name is "AgentConfig 7".
			string name = string.Format("AgentConfig {0}", clientConfigIdn);
			string parameters;
			// Product type 2 sends three tab-separated fields, e.g. "7\tFalse\tTrue" when BMC is
			// enabled; other types send two, e.g. "7\tFalse".
			if (productType == 2)
			{
				bool isBmcEnabled = IsBMCEnabled(database, clientConfigIdn);
				parameters = string.Format("{0}\t{1}\t{2}", clientConfigIdn.ToString(), false.ToString(), isBmcEnabled.ToString());
			}
			else
			{
				parameters = string.Format("{0}\t{1}", clientConfigIdn, update.ToString());
			}

			return AddTaskConfiguration("Agent Configuration", name, "{1993BFA8-538E-47df-9791-6DF74241EEE8}", parameters);
		}

		private int AddTaskConfiguration(string taskType, string name, string guid, string parameters)
		{
			int configId = -1;

			SNAPIN_DATA snapIn;
			TaskApi taskApi = new TaskApi();

			TASK_CFG_DATA taskConfig = new TASK_CFG_DATA();

			// The lookup is tried a second time when the first attempt fails.
			if(taskApi.FindSnapin(taskType, out snapIn) == false)
				taskApi.FindSnapin(taskType, out snapIn);

			// An exeid of -1 means no snap-in was found, and -1 is returned without adding a
			// configuration.
			if(snapIn.exeid != -1)
			{
				taskConfig.exeid = snapIn.exeid;
				taskConfig.szCfgName = name;
				// The parameters are stored as UTF-8 bytes.
				taskConfig.sParams = System.Text.Encoding.UTF8.GetBytes(parameters);
				configId = taskApi.AddTaskConfiguration(taskConfig);
			}
			return configId;
		}

		private bool IsBMCEnabled(CyviViaDatabase dataBase, int ClientConfig_Idn)
		{
			bool result = false;
			try
			{
				DataRow row = dataBase.ExecuteRowP("Select Settings, OsType from ClientConfig where ClientConfig_Idn = ?", new object[] {ClientConfig_Idn});
				if (row != null && !Convert.IsDBNull(row["Settings"]) && !Convert.IsDBNull(row["OsType"]))
				{
					// Both columns were checked for DBNull above, so the casts only see stored
					// values.
					OSType osType = (OSType) row["OsType"];
					String xmlString = System.Text.Encoding.UTF8.GetString((byte[]) row["Settings"]).Trim();

					// Create XML Doc from XML Data Script
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(xmlString);

					XmlNode xmlNode;

					// check if it's only BMC option
					bool onlyBmc = false;
					XmlNodeList nodeList = doc.GetElementsByTagName("commonsettings");
					if (nodeList != null && nodeList.Count > 0) 
					{
						XmlAttributeCollection attributes = nodeList.Item(0).Attributes;
						xmlNode = attributes.GetNamedItem("specialoptions");
						if (xmlNode != null)
						{
							onlyBmc = "bmc only" == xmlNode.Value;
						}
					}

					// check if monitoring component is active
					bool isMonitoring = false;
					nodeList = doc.GetElementsByTagName("component");
					foreach (XmlNode node in nodeList)
					{
						xmlNode = node.Attributes.GetNamedItem("name");
						if (xmlNode != null && "monitoring" == xmlNode.Value)
						{
							xmlNode = node.Attributes.GetNamedItem("selected");
							// A monitoring component without a "selected" attribute throws here,
							// and the catch turns that into false.
							if ("yes" != xmlNode.Value)
							{
								break;
							}
							isMonitoring = true;
							break;
						}
					}

					// return boolean
					result = onlyBmc || (isMonitoring && OSType.Windows == osType);
				}
			}
			catch (Exception e)
			{
				// Any parse or database error is traced and reported as not enabled.
				Trace.WriteLine("IsBMCEnabled: " + e.Message);
			}

			return result;
		}

		#endregion

		#region MBSDK Helper Methods
		protected int RegisterCustjobScheduleExe()
		{
			SNAPIN_DATA snapin;
			// The snap-in is only registered when it cannot be found, because registering one that
			// already exists throws.
			if (! TaskApi.FindSnapin(SNAPIN_NAME, out snapin) )
			{
				// an exception is thrown when we try to add a snapin that already exists for some reason
				// so need to make sure we have add it before each time we add or update script configurations
				if ( !TaskApi.RegisterTaskSnapin(SNAPIN_NAME, SNAPIN_EXE_NAME, "") )
				{
					throw new Exception();
				}
				// After registering, the snap-in is looked up again to obtain its exe id; failure
				// at either step throws.
				if (! TaskApi.FindSnapin(SNAPIN_NAME, out snapin))
				{
					throw new Exception();
				}
			}
			return snapin.exeid;
		}

		/// <summary>
		/// get the db scripts
		/// </summary>
		protected TCScript[] GetDbScripts()
		{
			int scriptId = -1;
			ArrayList storage = new ArrayList();
			while (true)
			{
				TCScript script = TaskApi.GetNextScriptTableEntry(ref scriptId);
				if (scriptId == -1) break;
				storage.Add(script);
			}
			return (TCScript[])storage.ToArray(typeof(TCScript));
		}

		public TaskApi TaskApi
		{
			get
			{
				if (_taskApi == null)
				{
					_taskApi = new TaskApi();
				}
				return _taskApi;
			}
		}

		protected string GetPkgTypeString(CyviVia.ManagementSuite.SoftwareDistribution.Business.TYPES tp)
		{
			string rvalue = "";
			switch(tp)
			{
				case TYPES.MSI:
					rvalue = "MSI";
					break;

				case TYPES.SWD:
					rvalue = "SWD";
					break;

				case TYPES.EXEC:
					rvalue = "EXEC";
					break;

				case TYPES.BATCH:
					rvalue = "BATCH";
					break;

				case TYPES.MAC:
					rvalue = "MAC";
					break;

				case TYPES.LINUX:
					rvalue = "LINUX";
					break;

				default:
					rvalue = "UNKNOWN";
					break;
			}

			return rvalue;
		}

		protected TYPES GetPkgType(string type)
		{
			TYPES rValue = new TYPES();
			switch(type)
			{
				case "MSI":
					rValue = TYPES.MSI;
					break;
				case "SWD":
					rValue = TYPES.SWD;
					break;
				case "EXEC":
					rValue = TYPES.EXEC;
					break;
				case "BATCH":
					rValue = TYPES.BATCH;
					break;
				case "MAC":
					rValue = TYPES.MAC;
					break;
				case "LINUX":
					rValue = TYPES.LINUX;
					break;
				default:
					rValue = TYPES.BAD_PACKAGE;
					break;
			}

			return rValue;
		}

		protected string GetDeliveryType(DELIVERY_METHODS dmType)
		{
			string rValue = "";
			switch(dmType)
			{
				case DELIVERY_METHODS.Push:
					rValue = "PUSH";
					break;

				case DELIVERY_METHODS.Pull:
					rValue = "PULL";
					break;

				case DELIVERY_METHODS.PushAndPull:
					rValue = "PUSHANDPULL";
					break;

				case DELIVERY_METHODS.Multicast:
					rValue = "MULTICAST";
					break;

				default:
					rValue = "UNKNOWN";
					break;
			}

			return rValue;
		}

		protected DELIVERY_METHODS GetDeliveryTypeFromString(string deliverytype)
		{
			DELIVERY_METHODS rValue = DELIVERY_METHODS.Unknown;
			switch(deliverytype.ToUpper())
			{
				case "PULL":
					rValue = DELIVERY_METHODS.Pull;
					break;
				case "PUSH":
					rValue = DELIVERY_METHODS.Push;
					break;
				case "MULTICAST":
					rValue = DELIVERY_METHODS.Multicast;
					break;
				case "PUSHANDPULL":
					rValue = DELIVERY_METHODS.PushAndPull;
					break;
				default:
					rValue = DELIVERY_METHODS.Unknown;
					break;
			}
			return rValue;
		}

		protected string GetRecurring(CyviVia.ManagementSuite.SoftwareDistribution.Business.Task task)
		{
			string strRecurring = "";

			// Later checks overwrite earlier ones, so Hour wins over Week, Week over Day and Day
			// over Month; a recurring task with none of these flags gives an empty string.
			if (task.Recurring)
			{
				if (task.Monthly)
				{
					strRecurring = "Month";
				}
				if (task.Daily)
				{
					strRecurring = "Day";
				}
				if (task.Weekly)
				{
					strRecurring = "Week";
				}

				// called Hours in the MC but Hr in the TaskSchedule
				if (task.Hourly)
				{
					strRecurring = "Hour";
				}
			}
			else
			{
				strRecurring = "No";
			}
			return strRecurring;
		}


		protected TASK_CFG_DATA[] GetDbTaskConfigs(string snapinName)
		{
			TASK_CFG_DATA taskConfig = new TASK_CFG_DATA();
			// Configurations are read with a first/next cursor until no more are found.
			bool found = TaskApi.FindFirstTaskConfiguration(snapinName, out taskConfig);
			ArrayList taskConfigs = new ArrayList();
			while (found)
			{
				taskConfigs.Add(taskConfig);
				found = TaskApi.FindNextTaskConfiguration(out taskConfig);
			}
			return (TASK_CFG_DATA[])taskConfigs.ToArray(typeof(TASK_CFG_DATA));
		}

		protected HybridDictionary GetFileScripts()
		{
			HybridDictionary fileScripts = new HybridDictionary();
			string scriptsDir = Path.Combine(DB.SetupPath, "scripts");
			foreach (string fullScriptPath in Directory.GetFiles(scriptsDir, "*.ini"))
			{
				// The key is the file name without extension; a later file with the same base name
				// replaces an earlier one.
				fileScripts[Path.GetFileNameWithoutExtension(fullScriptPath)] = new ScriptStatus(fullScriptPath);
			}
			return fileScripts;
		}

		protected void AddScript(int custjobExeId, string fullScriptPath)
		{
			TASK_CFG_DATA taskConfig = new TASK_CFG_DATA();
			taskConfig.cfgid = -1;
			taskConfig.exeid = custjobExeId;
			taskConfig.szCfgName = Path.GetFileNameWithoutExtension(fullScriptPath);
			// The trailing "=" only reserves a byte, which the next line turns into a zero
			// terminator; "a.ini" becomes "a.ini" followed by a zero byte.
			taskConfig.sParams = System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(fullScriptPath) + "=");
			taskConfig.sParams[taskConfig.sParams.Length - 1] = (byte)0;
			taskConfig.cfgid = TaskApi.AddTaskConfiguration(taskConfig);
			if (taskConfig.cfgid == -1)
			{
				// A failed configuration insert throws before any script table entry is written.
				throw new Exception();
			}
			TCScript script = new TCScript();
			script.ConsoleUser_Idn = 1;
			script.FileName = taskConfig.szCfgName;
			script.Private = 0;
			try
			{
				TaskApi.AddScriptTableEntry(script, true);
			}
			catch (System.Data.OleDb.OleDbException e)
			{
				// A script table insert error is only logged, so the task configuration added
				// above stays in place.
				Log("couldn't add {0}: {1}", script, e.Message);
			}
		}

		protected void FixScriptsInDb(HybridDictionary fileScripts)
		{
			// The snap-in is registered first so its exe id is ready for any scripts added at the
			// end.
			int custjobExeId = RegisterCustjobScheduleExe();
			foreach (TCScript script in GetDbScripts())
			{
				// Database script entries with no matching .ini file are removed.
				if (fileScripts.Contains(script.FileName) == false)
				{
					TaskApi.DeleteScriptTableEntry(script, true);
				}
			}
			foreach (TASK_CFG_DATA taskConfig in GetDbTaskConfigs(SNAPIN_NAME))
			{
				// Configurations without a file are deleted; the rest mark their file as already
				// present so it is not added twice.
				if (fileScripts.Contains(taskConfig.szCfgName) == false)
				{
					TaskApi.DeleteTaskConfiguration(taskConfig.cfgid);
				}
				else
				{
					((ScriptStatus)fileScripts[taskConfig.szCfgName])._inDb = true;
				}
			}
			foreach (string scriptName in fileScripts.Keys)
			{
				// Only files that have no configuration yet are added.
				if (((ScriptStatus)fileScripts[scriptName])._inDb == false)
				{
					AddScript(custjobExeId, ((ScriptStatus)fileScripts[scriptName])._fullPath);
				}
			}
		}

		protected bool UserShouldSeeScript(string baseScriptName, int consoleUserIdn)
		{
			string scriptsDir = Path.Combine(DB.SetupPath, "scripts");
			string fullScriptPath = Path.Combine(scriptsDir, baseScriptName);
			fullScriptPath = Path.ChangeExtension(fullScriptPath, ".ini");

			// The current console user is set before the access check.
			TaskApi.SetCurrentConsoleUserIdn(consoleUserIdn);
			// Any result above -2 counts as visible.
			return TaskApi.CheckScriptAccess(fullScriptPath, consoleUserIdn, TaskApi.IsAdministrator()) > -2;
		}

		protected int GetPackageId(string PkgName, CyviViaDatabase _database)
		{
			int rval =0;
			PackageTypes types = new PackageTypes();
			Package[] packages = types.LoadAllPackagesTurbo();

			foreach( Package p in packages)
			{
				// The match ignores case and the first matching package wins; 0 means no package
				// has that name.
				if( String.Compare(p.Name, PkgName, true) == 0)
				{
					rval = p.Id;
					break;
				}
			}
			return rval;
		}
		protected int GetProvisioningDeliveryMethod(CyviViaDatabase _database)
		{
			int deliveryMethodId=0;
			// Only delivery types from Push through Pull are scanned.
			for(int i=(int)DELIVERY_METHODS.Push; i<((int)DELIVERY_METHODS.Pull+1);i++)
			{
				DELIVERY_METHODS methodType = (DELIVERY_METHODS)i;
				DeliveryMethodTypes methodTypes = new DeliveryMethodTypes(_database.ConnectionString, methodType);
				ArrayList methods = methodTypes.GetMethods();
				foreach(DeliveryMethod method in methods)
				{
					// Within one delivery type the scan stops at id 11; otherwise the last method
					// seen is kept, and a later type with methods replaces the value.
					if(method.Id==11)
					{
						deliveryMethodId = method.Id;
						break;
					}
					deliveryMethodId = method.Id;
				}
			}
			// Zero means no delivery type returned any method.
			if( deliveryMethodId == 0)
				throw new Exception("Failed to find a valid delivery method");

			return deliveryMethodId;
		}
		protected DeliveryMethod GetDeliveryMethodByID(int id, CyviViaDatabase _database)
		{
			// Every type from Unknown through Pull is searched; null means no method has this id.
			for(int i=(int)DELIVERY_METHODS.Unknown; i<((int)DELIVERY_METHODS.Pull+1);i++)
			{
				DELIVERY_METHODS methodType = (DELIVERY_METHODS)i;
				DeliveryMethodTypes methodTypes = new DeliveryMethodTypes(_database.ConnectionString, methodType);
				ArrayList methods = methodTypes.GetMethods();
				foreach(DeliveryMethod method in methods)
				{
					if(method.Id==id)
						return method;
				}
			}
			return null;
		}

		protected int GetDeliveryMethodId(string deliveryMethodName)
		{
			CyviVia.ManagementSuite.SoftwareDistribution.Business.IDeliveryMethod dm = null;
			try
			{
				dm = CyviVia.ManagementSuite.SoftwareDistribution.Business.DeliveryMethod.GetDeliveryMethodByNameExactMatch(deliveryMethodName, (int)CyviVia.ManagementSuite.Data.ETask.TaskTypeEnum.task_SD);
				// An unknown name falls back to the default software distribution delivery method.
				if (dm == null)
				{
					// deliveryMethodName is invalid, so use the default
					return CyviVia.ManagementSuite.SoftwareDistribution.Business.DefaultDeliveryMethod.Instance(CyviVia.ManagementSuite.Data.ETask.TaskTypeEnum.task_SD).DefaultDM.Id;
				}
				else
				{
					return dm.Id;
				}
			}
			catch (Exception e)
			{
				CyviVia.ManagementSuite.Database.RollingLog.Log("MBSDK: GetDeliveryMethodId: Failed to get delivery method id for name " + deliveryMethodName + ", error was: " + e.Message);
				// Lookup errors are logged and reported as -1.
				return -1;
			}
			finally
			{
				System.GC.Collect();
			}
		}


		protected int GetQueryIdn(string targets, CyviViaDatabase _database)
		{
			int query_Id = 0;
			try
			{
				// An empty target string returns 0 without a query.
				if (String.IsNullOrEmpty(targets))
				{
					return query_Id;
				}

				// Only queries of type 0 owned by the current user or by console user 1 are
				// matched; the first row wins.
				DataTable dt = _database.ExecuteDataTableP("select Query_Idn, Name from Query where QueryType = ? AND ConsoleUser_Idn in (?,?) AND Name = ?",
							  new object[] {0, _database.IDal.UserID, 1, targets});
				if (dt != null && dt.Rows.Count > 0)
				{
					query_Id = Convert.ToInt32(dt.Rows[0][0].ToString().Trim());
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and reported as 0, the same as no match.
				Log("Exception on GetQueryIdn " + ex.Message);
			}
			return query_Id;
		}

		/// <summary>
		/// Returns 0 for a stored query (query_Id above 0) or an unrecognized name, 1 for a BNF
		/// clause and 2 for an XML device list.
		/// </summary>
		protected int GetTargetType(string targets, CyviViaDatabase _database, out int query_Id)
		{
			int rval = 0;

			query_Id = GetQueryIdn(targets, _database);
			if (query_Id > 0)
			{
				LogDebug("GetTargetType returned Query with ID = {0} from {1}", query_Id, targets); 
				return rval;
			}

			//couldn't find a Query with this name, check clause. may not actually be bnf clause, could just be name we didn't find. WS will then return an error "invalid BNF clause"
			if (targets.IndexOf("<MACHINES>") != -1 || targets.IndexOf("<DEVICES>") != -1 )
			{
				LogDebug("GetTargetType reuturned type as XML");
				return 2;
			}

			// Any '=', '>' or '<' is treated as a clause, e.g. "Computer.Device Name = PC1" gives
			// 1.
			if (targets.IndexOfAny(new char[]{'=', '>', '<'}) != -1)
			{
				LogDebug("GetTargetType reuturned type BNF clause");
				return 1;
			}

			// Handle the case where someone coded LIKE vs =
			string upper = targets.ToUpper();
			// Clauses using LIKE or EXISTS have no comparison character, so they are detected by
			// keyword after upper-casing.
			if (upper.IndexOf(" LIKE") != -1 || upper.IndexOf(" EXISTS") != -1)
			{
				LogDebug("GetTargetType reuturned type BNF clause with LIKE or EXISTS statement");
				rval =1;
			}

			return rval;
		}
		
		#endregion
	}
}
