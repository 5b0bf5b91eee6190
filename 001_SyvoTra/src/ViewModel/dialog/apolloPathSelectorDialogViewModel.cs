/*
 * Backs a folder-picker dialog that browses a startup list, the cloud root, folders shared with
 * the user and a USB volume, and can create a folder in the current location. Every navigation
 * goes through processPathItem. It first updates the breadcrumb (PathList), then dispatches by
 * item type to a loader. Most loaders record the folder in folderlist and call a remote API; in
 * the callback they fill Items, update the back/forward stacks and set CurPathItem. Results reach
 * the view through property notifications and three events, with UI work posted to the WPF
 * dispatcher. init must run before any navigation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using SyvoTra.Model.baseModel;
using CommonClass;

namespace SyvoTra.ViewModel.dialog
{
	public class apolloPathSelectorDialogViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Tells the loaders how to update history: DOUBLECLICK pushes the current item on the back
		/// stack and clears the forward stack, PREVIOUS_PATH pushes it on the forward stack,
		/// NEXT_PATH pushes it on the back stack, and PATH_BUTTON leaves both stacks alone. For the
		/// breadcrumb, DOUBLECLICK appends, PATH_BUTTON cuts, and the other two leave it as is.
		/// </summary>
		public enum TriggerType
		{
			DOUBLECLICK,
			PREVIOUS_PATH,
			NEXT_PATH,
			PATH_BUTTON
		}

		public delegate void InvalidPathProcessingHandler();

		public delegate void BusyStatusChangeHandler(bool isBusy);

		public delegate void ApolloPathChangedHandler(string path);

		/// <summary>
		/// When true, the startup list holds only a USB entry rooted at apolloRootPath instead of
		/// the cloud root and shared entries; it is read each time getStartUpList runs.
		/// </summary>
		public bool isUSB = false;

		/// <summary>
		/// Message dialog used for error reports; the local prompt variable of the same name in
		/// CreateNewFolder shadows it, so that method reaches this one through this.dlg.
		/// </summary>
		private Dialog dlg;

		/// <summary>
		/// Folder paths hidden from cloud and shared listings (the USB parser ignores it); compared
		/// by exact string equality with FolderPath, and null hides nothing.
		/// </summary>
		private List<string> _exceptList;

		/// <summary>
		/// When false, shared folders the user cannot write to are left out of the shared-with-me
		/// list.
		/// </summary>
		public bool ShowReadOnlySharedItem { get; set; }

		public bool ShowShareItem { get; set; }

		/// <summary>
		/// Back history: items left by a double-click or by forward navigation, popped by
		/// prevPathImpl.
		/// </summary>
		private Stack<pathItem> _prevPathItemStack = new Stack<pathItem>();

		/// <summary>
		/// Forward history: items left by back navigation, cleared by every successful double-click
		/// since that starts a new branch.
		/// </summary>
		private Stack<pathItem> _nextPathItemStack = new Stack<pathItem>();

		public RelayCommand cmdPathItemTriggerd { get; set; }

		public RelayCommand cmdItemTriggerd { get; set; }

		/// <summary>
		/// Entries shown for the current location; loaders replace the whole collection through the
		/// Items setter, and only failure paths clear it in place.
		/// </summary>
		private ObservableCollection<pathItem> _items;

		public ObservableCollection<pathItem> Items
		{
			get
			{
				return _items;
			}
			set
			{
				_items = value;
				RaisePropertyChanged("Items");
			}
		}

		/// <summary>
		/// Visited folders with sequential indexes from folderIndex; each cloud, shared or USB load
		/// appends one before its request returns, and changevFolder cuts it back.
		/// </summary>
		public ObservableCollection<vfolderItem> folderlist { get; set; }

		/// <summary>
		/// Breadcrumb from the startup item to the current folder; processPathList edits it in
		/// place, so changes arrive as collection notifications rather than as PathList property
		/// changes.
		/// </summary>
		private ObservableCollection<pathItem> _pathList;

		public ObservableCollection<pathItem> PathList
		{
			get
			{
				return _pathList;
			}
			set
			{
				_pathList = value;
				RaisePropertyChanged("PathList");
			}
		}

		/// <summary>
		/// Location being shown; remote loaders set it only once their reply arrives, so during a
		/// request it still names the previous folder, which is what gets pushed on the history
		/// stacks.
		/// </summary>
		private pathItem _curPathItem;

		public pathItem CurPathItem
		{
			get
			{
				return _curPathItem;
			}
			set
			{
				_curPathItem = value;
				RaisePropertyChanged("CurPathItem");
			}
		}

		/// <summary>
		/// Path of the ROOT or USB entry in the startup list; the ROOT loader requests the server's
		/// root folder instead of this value.
		/// </summary>
		public string apolloRootPath { get; set; }

		/// <summary>
		/// Next index handed out by addvFolder; changevFolder rewinds it to the index of the folder
		/// jumped to.
		/// </summary>
		public int folderIndex;

		public event PropertyChangedEventHandler PropertyChanged;

		private void RaisePropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Raised when the view lands on the startup list, from init and from startup navigation.
		/// </summary>
		public event InvalidPathProcessingHandler invalidPathEventhandler;

		/// <summary>
		/// Raised with true when a remote load starts and with false when its reply is handled.
		/// </summary>
		public event BusyStatusChangeHandler busyChangeEventHandler;

		/// <summary>
		/// Raised on the dispatcher with the folder path once a load has shown a folder.
		/// </summary>
		public event ApolloPathChangedHandler pathChangedEventHandler;

		/// <summary>
		/// Both relay commands lead into processPathItem: cmdItemTriggerd as a double-click on a
		/// listed entry, cmdPathItemTriggerd as a breadcrumb click. The shared-data subscription
		/// goes to a handler whose body is empty.
		/// </summary>
		public apolloPathSelectorDialogViewModel()
		{
			cmdItemTriggerd = new RelayCommand(itemTriggerdImpl);
			cmdPathItemTriggerd = new RelayCommand(pathItemTriggerdImpl);
			folderlist = new ObservableCollection<vfolderItem>();
			_pathList = new ObservableCollection<pathItem>();
			memberSharedDataManager.Instance.DataUpdatedEventHandler += sharedFolderUpdatedHandler;
			dlg = new Dialog();
			ShowReadOnlySharedItem = true;
			ShowShareItem = true;
		}

		/// <summary>
		/// Sets apolloRootPath and the exclusion list before getStartUpList runs, because the
		/// startup entries are built from them. The startup item becomes current and is appended to
		/// the breadcrumb.
		/// </summary>
		public void init(string rootPath, List<string> exceptlist)
		{
			CurPathItem = new pathItem(pathItem.PathType.STARTUP, "", Resources.com_location);
			apolloRootPath = rootPath;
			_exceptList = exceptlist;
			Items = getStartUpList();
			_pathList.Add(CurPathItem);
			if (this.invalidPathEventhandler != null)
			{
				this.invalidPathEventhandler();
			}
		}

		/// <summary>
		/// Tags the folder with the current folderIndex and then advances it; e.g. with folderIndex
		/// 3 the entry gets index 3 and the counter becomes 4.
		/// </summary>
		public void addvFolder(pathItem pi, string folder, int icon)
		{
			folderlist.Add(new vfolderItem(pi, folder, folderIndex, icon));
			folderIndex++;
			RaisePropertyChanged("folderlist");
		}

		/// <summary>
		/// Jumps to a previously visited folder. Entries before the first match are kept, and the
		/// match and everything after it are dropped. The match is then reloaded through
		/// processPathItem as a PATH_BUTTON, whose loader adds it back and which cuts the
		/// breadcrumb after it. Example: A(0),B(1),C(2) and "B" leaves [A] with
		/// folderIndex 1. Reloading re-adds B as 1 and folderIndex becomes 2. If the path occurs
		/// twice, the last match supplies the item and index.
		/// </summary>
		public void changevFolder(string folder)
		{
			bool found = false;
			pathItem outpi = null;
			ObservableCollection<vfolderItem> tempfplist = new ObservableCollection<vfolderItem>();
			if (folderlist == null)
			{
				return;
			}
			foreach (vfolderItem fpitem in folderlist)
			{
				if (fpitem.Path == folder)
				{
					folderIndex = fpitem.Index;
					outpi = fpitem.pi;
					found = true;
				}
				else if (!found)
				{
					tempfplist.Add(fpitem);
				}
			}
			if (found)
			{
				// A new collection replaces the old one, so the view learns of it only through the
				// property notification that follows.
				folderlist = tempfplist;
				RaisePropertyChanged("folderlist");
				processPathItem(outpi, TriggerType.PATH_BUTTON);
			}
		}

		/// <summary>
		/// Back navigation: pops the last item left and reloads it as PREVIOUS_PATH, whose loader
		/// pushes the current item on the forward stack once the load succeeds; an empty stack does
		/// nothing.
		/// </summary>
		private void prevPathImpl(object obj)
		{
			Console.WriteLine("prevPathImpl");
			if (0 < _prevPathItemStack.Count)
			{
				pathItem pi = _prevPathItemStack.Pop();
				processPathItem(pi, TriggerType.PREVIOUS_PATH);
			}
		}

		/// <summary>
		/// Forward navigation, mirroring prevPathImpl: the current item goes on the back stack
		/// after a successful NEXT_PATH load.
		/// </summary>
		private void nextPathImpl(object obj)
		{
			Console.WriteLine("nextPathImpl");
			if (0 < _nextPathItemStack.Count)
			{
				pathItem pi = _nextPathItemStack.Pop();
				processPathItem(pi, TriggerType.NEXT_PATH);
			}
		}

		private void itemTriggerdImpl(object obj)
		{
			// Anything other than a pathItem, including null, is ignored.
			if (obj != null && obj is pathItem)
			{
				pathItem pi = (pathItem)obj;
				processPathItem(pi, TriggerType.DOUBLECLICK);
			}
		}

		private void pathItemTriggerdImpl(object obj)
		{
			if (obj != null && obj is pathItem)
			{
				pathItem pi = (pathItem)obj;
				processPathItem(pi, TriggerType.PATH_BUTTON);
			}
		}

		/// <summary>
		/// Null and non-folder items are ignored, so double-clicking a file does nothing. The
		/// breadcrumb changes first, synchronously, whatever the later load returns; only the
		/// loader changes history and CurPathItem.
		/// </summary>
		private void processPathItem(pathItem pi, TriggerType t)
		{
			if (pi == null || !pi.IsDir)
			{
				return;
			}
			processPathList(pi, t);
			if (pi.Type == pathItem.PathType.ROOT)
			{
				processRootItem(pi, t);
			}
			else if (pathItem.PathType.STARTUP == pi.Type)
			{
				processStartUpItem(pi, t);
			}
			else if (pathItem.PathType.SHAREROOT == pi.Type)
			{
				processShareRootItem(pi, t);
			}
			else if (pathItem.PathType.SHAREPATH == pi.Type)
			{
				processSharePathItem(pi, t);
			}
			else if (pathItem.PathType.PATH == pi.Type)
			{
				processFolderItem(pi, t);
			}
			else if (pathItem.PathType.USB == pi.Type)
			{
				processUSBFolderItem(pi, t);
			}
		}

		/// <summary>
		/// The only loader that finishes synchronously. It rebuilds the startup list, so changes to
		/// isUSB or ShowShareItem take effect, then updates history and the current item directly.
		/// No busy or path-changed events are raised.
		/// </summary>
		private void processStartUpItem(pathItem pi, TriggerType t)
		{
			Items = getStartUpList();
			switch (t)
			{
				case TriggerType.DOUBLECLICK:
				{
					_prevPathItemStack.Push(CurPathItem);
					_nextPathItemStack.Clear();
					break;
				}
				case TriggerType.PREVIOUS_PATH:
				{
					_nextPathItemStack.Push(CurPathItem);
					break;
				}
				case TriggerType.NEXT_PATH:
				{
					_prevPathItemStack.Push(CurPathItem);
					break;
				}
			}
			CurPathItem = pi;
			if (this.invalidPathEventhandler != null)
			{
				this.invalidPathEventhandler();
			}
		}

		/// <summary>
		/// Uses a shallow copy of the active server's info. The busy flag is cleared on any reply;
		/// history, CurPathItem and pathChanged change only when rtn is 0 and status is "ok".
		/// </summary>
		private void processRootItem(pathItem pi, TriggerType t)
		{
			if (this.busyChangeEventHandler != null)
			{
				this.busyChangeEventHandler(true);
			}
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			FCInfo fcinfo = serverInfoManager.instance.ActiveServer.shallowCopy();
			string path = fcinfo.getRootFolder();
			addvFolder(pi, path, 0);
			ZendafenAPI.zendafenLoadMetadata(fcinfo, path, false, 0, 0, 1, true, false, delegate (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
			{
				// Missing fields fall back to -1 and an empty string, so a reply without them
				// counts as failed.
				int rtnInt = jObj.GetValue("rtn", -1);
				string status = jObj.GetValue("status", "");
				Application.Current.Dispatcher.BeginInvoke(new Action(delegate
				{
					if (this.busyChangeEventHandler != null)
					{
						this.busyChangeEventHandler(false);
					}
				}));
				if (rtnInt == 0 && "ok" == status)
				{
					parseMetadata(jObj, pi);
					switch (t)
					{
						case TriggerType.DOUBLECLICK:
						{
							_prevPathItemStack.Push(CurPathItem);
							_nextPathItemStack.Clear();
							break;
						}
						case TriggerType.PREVIOUS_PATH:
						{
							_nextPathItemStack.Push(CurPathItem);
							break;
						}
						case TriggerType.NEXT_PATH:
						{
							_prevPathItemStack.Push(CurPathItem);
							break;
						}
					}
					CurPathItem = pi;
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						if (this.pathChangedEventHandler != null)
						{
							this.pathChangedEventHandler(pi.FolderPath);
						}
					}));
				}
			});
		}

		/// <summary>
		/// Built locally from the shared-folder list, with no request and no busy events. Only
		/// Items is replaced; history and CurPathItem stay as they were, although processPathItem
		/// has already changed the breadcrumb.
		/// </summary>
		private void processShareRootItem(pathItem pi, TriggerType t)
		{
			ObservableCollection<pathItem> pathList = new ObservableCollection<pathItem>();
			foreach (sharedFolderItem item in memberSharedDataManager.Instance.shareToMeFolderList)
			{
				pathItem pi2 = new pathItem(pathItem.PathType.SHAREPATH, item.SharePath, item.Name);
				// Read-only entries are dropped only when ShowReadOnlySharedItem is false;
				// excluded paths are dropped in either case.
				if ((!item.CanWrite && !ShowReadOnlySharedItem) || (_exceptList != null && _exceptList.FirstOrDefault((string x) => x == pi2.FolderPath) != null))
				{
					continue;
				}
				pathList.Add(pi2);
			}
			Application.Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				if (pathList != null)
				{
					// Items is replaced on the dispatcher with the entries sorted by display name.
					ObservableCollection<pathItem> objA = (Items = new ObservableCollection<pathItem>(pathList.OrderBy((pathItem f) => f.DisplayName)));
				}
				else
				{
					Items.Clear();
				}
			}));
		}

		/// <summary>
		/// Servers with modelID 2 load shared folders through the same request as ordinary folders;
		/// other servers use FileCruiserAPI and parseGen1SharedMetadata.
		/// </summary>
		private void processSharePathItem(pathItem pi, TriggerType t)
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			FCInfo fcinfo = serverInfoManager.instance.ActiveServer.shallowCopy();
			if (fcinfo.modelID == 2)
			{
				processFolderItem(pi, t);
				return;
			}
			if (this.busyChangeEventHandler != null)
			{
				this.busyChangeEventHandler(true);
			}
			if (serverInfoManager.instance.ActiveServer == null)
			{
				if (this.busyChangeEventHandler != null)
				{
					this.busyChangeEventHandler(false);
				}
				return;
			}
			string path = pi.FolderPath;
			addvFolder(pi, path, 0);
			FileCruiserAPI.loadMetadata(path, null, true, fcinfo, 0u, -1, delegate (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
			{
				// A reply flagged FC-Fault empties the list and clears the busy flag, but leaves
				// the current item, history and path unchanged.
				if (jObj.GetValue("FC-Fault", false))
				{
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						Items.Clear();
						if (this.busyChangeEventHandler != null)
						{
							this.busyChangeEventHandler(false);
						}
					}));
				}
				else
				{
					parseGen1SharedMetadata(jObj, pi);
					switch (t)
					{
						case TriggerType.DOUBLECLICK:
						{
							_prevPathItemStack.Push(CurPathItem);
							_nextPathItemStack.Clear();
							break;
						}
						case TriggerType.PREVIOUS_PATH:
						{
							_nextPathItemStack.Push(CurPathItem);
							break;
						}
						case TriggerType.NEXT_PATH:
						{
							_prevPathItemStack.Push(CurPathItem);
							break;
						}
					}
					CurPathItem = pi;
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						if (this.busyChangeEventHandler != null)
						{
							this.busyChangeEventHandler(false);
						}
						if (this.pathChangedEventHandler != null)
						{
							this.pathChangedEventHandler(pi.FolderPath);
						}
					}));
				}
			});
		}

		/// <summary>
		/// There are three outcomes. Success fills Items and updates history. rtn 1 with "target
		/// path not found" makes pi current with an empty list and reports the path, without
		/// touching history. Anything else only clears the busy flag and keeps the previous list
		/// and current item.
		/// </summary>
		private void processFolderItem(pathItem pi, TriggerType t)
		{
			if (this.busyChangeEventHandler != null)
			{
				this.busyChangeEventHandler(true);
			}
			if (serverInfoManager.instance.ActiveServer == null)
			{
				if (this.busyChangeEventHandler != null)
				{
					this.busyChangeEventHandler(false);
				}
				return;
			}
			FCInfo fcinfo = serverInfoManager.instance.ActiveServer.shallowCopy();
			string path = pi.FolderPath;
			addvFolder(pi, path, 0);
			ZendafenAPI.zendafenLoadMetadata(fcinfo, path, false, 0, 0, 1, true, false, delegate (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
			{
				int rtnInt = jObj.GetValue("rtn", -1);
				string status = jObj.GetValue("status", "");
				if (rtnInt == 0 && "ok" == status)
				{
					parseMetadata(jObj, pi);
					switch (t)
					{
						case TriggerType.DOUBLECLICK:
						{
							_prevPathItemStack.Push(CurPathItem);
							_nextPathItemStack.Clear();
							break;
						}
						case TriggerType.PREVIOUS_PATH:
						{
							_nextPathItemStack.Push(CurPathItem);
							break;
						}
						case TriggerType.NEXT_PATH:
						{
							_prevPathItemStack.Push(CurPathItem);
							break;
						}
					}
					CurPathItem = pi;
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						if (this.busyChangeEventHandler != null)
						{
							this.busyChangeEventHandler(false);
						}
						if (this.pathChangedEventHandler != null)
						{
							this.pathChangedEventHandler(pi.FolderPath);
						}
					}));
				}
				else if (rtnInt == 1 && status == "target path not found")
				{
					CurPathItem = pi;
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						Items.Clear();
						if (this.busyChangeEventHandler != null)
						{
							this.busyChangeEventHandler(false);
						}
						if (this.pathChangedEventHandler != null)
						{
							this.pathChangedEventHandler(pi.FolderPath);
						}
					}));
				}
				else
				{
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						if (this.busyChangeEventHandler != null)
						{
							this.busyChangeEventHandler(false);
						}
					}));
				}
			});
		}

		/// <summary>
		/// Follows the same flow as processFolderItem against the USB listing, without the
		/// not-found case.
		/// </summary>
		private void processUSBFolderItem(pathItem pi, TriggerType t)
		{
			if (this.busyChangeEventHandler != null)
			{
				this.busyChangeEventHandler(true);
			}
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			FCInfo fcinfo = serverInfoManager.instance.ActiveServer.shallowCopy();
			string path = pi.FolderPath;
			addvFolder(pi, path, 0);
			ZendafenAPI.getUSBFolderList(fcinfo, path, delegate (Newtonsoft.Json.Linq.JObject jObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
			{
				int rtnInt = jObj.GetValue("rtn", -1);
				string status = jObj.GetValue("status", "");
				if (rtnInt == 0 && "ok" == status)
				{
					parseUSBMetadata(jObj);
					switch (t)
					{
						case TriggerType.DOUBLECLICK:
						{
							_prevPathItemStack.Push(CurPathItem);
							_nextPathItemStack.Clear();
							break;
						}
						case TriggerType.PREVIOUS_PATH:
						{
							_nextPathItemStack.Push(CurPathItem);
							break;
						}
						case TriggerType.NEXT_PATH:
						{
							_prevPathItemStack.Push(CurPathItem);
							break;
						}
					}
					CurPathItem = pi;
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						if (this.busyChangeEventHandler != null)
						{
							this.busyChangeEventHandler(false);
						}
						if (this.pathChangedEventHandler != null)
						{
							this.pathChangedEventHandler(pi.FolderPath);
						}
					}));
				}
				else
				{
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate
					{
						if (this.busyChangeEventHandler != null)
						{
							this.busyChangeEventHandler(false);
						}
					}));
				}
			});
		}

		/// <summary>
		/// DOUBLECLICK appends pi. PATH_BUTTON keeps the entries up to and including the first one
		/// equal to pi; e.g. [Start, Cloud, A, B] with Cloud gives [Start, Cloud]. If pi is absent,
		/// every entry is copied back and nothing changes. Back and forward leave the breadcrumb
		/// alone.
		/// </summary>
		private void processPathList(pathItem pi, TriggerType t)
		{
			switch (t)
			{
				case TriggerType.DOUBLECLICK:
					PathList.Add(pi);
					break;
				case TriggerType.PATH_BUTTON:
				{
					// The kept entries are copied out first because the collection is cleared
					// before they are added back.
					List<pathItem> indexlist = new List<pathItem>();
					for (int i = 0; i < _pathList.Count; i++)
					{
						indexlist.Add(_pathList[i]);
						if (_pathList[i] == pi)
						{
							break;
						}
					}
					PathList.Clear();
					for (int i2 = 0; i2 < indexlist.Count; i2++)
					{
						_pathList.Add(indexlist[i2]);
					}
					break;
				}
			}
		}

		/// <summary>
		/// USB mode gives one USB entry; otherwise the cloud root, plus the shared-with-me entry
		/// when ShowShareItem is set.
		/// </summary>
		private ObservableCollection<pathItem> getStartUpList()
		{
			ObservableCollection<pathItem> list = new ObservableCollection<pathItem>();
			if (!isUSB)
			{
				list.Add(new pathItem(pathItem.PathType.ROOT, apolloRootPath, "Apollo Cloud"));
				if (ShowShareItem)
				{
					list.Add(new pathItem(pathItem.PathType.SHAREROOT, "", Resources.com_sharedwithme));
				}
			}
			else
			{
				list.Add(new pathItem(pathItem.PathType.USB, apolloRootPath, "USB"));
			}
			return list;
		}

		/// <summary>
		/// Builds PATH items from the reply's list, relative to the reply's path. For ROOT queries
		/// it hides "::ALBUMS" and "Camera_Upload", and also "videos" when the active server's
		/// modelID is 1. Excluded paths are dropped. A missing list or active server leaves Items
		/// unchanged. queryPI.Type is read for each entry, so a caller must pass queryPI despite
		/// the null default.
		/// </summary>
		private void parseMetadata(Newtonsoft.Json.Linq.JObject jObj, pathItem queryPI = null)
		{
			if (serverInfoManager.instance.ActiveServer == null)
			{
				return;
			}
			ObservableCollection<pathItem> pathList = new ObservableCollection<pathItem>();
			// The team home prefix is rewritten before item paths are built, e.g.
			// "/team/zendafen_team/home/docs" becomes "/home/docs".
			string path = jObj.GetValue("path", "").Replace("/team/zendafen_team/home", "/home");
			Newtonsoft.Json.Linq.JToken jToken = jObj.GetValue("list");
			if (jToken == null)
			{
				return;
			}
			foreach (Newtonsoft.Json.Linq.JObject entry in jToken)
			{
				pathItem item = new pathItem(pathItem.PathType.PATH, entry, path, false);
				bool canAdd = true;
				if (queryPI.Type == pathItem.PathType.ROOT && item.DisplayName == "::ALBUMS")
				{
					continue;
				}
				if (queryPI.Type == pathItem.PathType.ROOT && item.DisplayName == "Camera_Upload")
				{
					continue;
				}
				if (queryPI.Type == pathItem.PathType.ROOT && item.DisplayName == "videos" && serverInfoManager.instance.ActiveServer.modelID == 1)
				{
					continue;
				}
				if (_exceptList != null && _exceptList.FirstOrDefault((string x) => x == item.FolderPath) != null)
				{
					canAdd = false;
				}
				if (canAdd)
				{
					pathList.Add(item);
				}
			}
			Application.Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				if (pathList != null)
				{
					ObservableCollection<pathItem> objA = (Items = new ObservableCollection<pathItem>(pathList.OrderBy((pathItem f) => f.DisplayName)));
				}
				else
				{
					Items.Clear();
				}
			}));
		}

		/// <summary>
		/// Builds SHAREPATH items from the reply's contents and keeps only folders. The same
		/// root-only name filter and exclusion check as parseMetadata apply, without the videos
		/// rule or the path rewrite.
		/// </summary>
		private void parseGen1SharedMetadata(Newtonsoft.Json.Linq.JObject jObj, pathItem queryPI = null)
		{
			ObservableCollection<pathItem> pathList = new ObservableCollection<pathItem>();
			string path = jObj.GetValue("path", "");
			Newtonsoft.Json.Linq.JToken jToken = jObj.GetValue("contents");
			if (jToken == null)
			{
				return;
			}
			foreach (Newtonsoft.Json.Linq.JObject jp in jToken)
			{
				pathItem pi = new pathItem(pathItem.PathType.SHAREPATH, jp, path, true);
				if (!pi.IsDir)
				{
					continue;
				}
				bool canAdd = true;
				if ((queryPI.Type != pathItem.PathType.ROOT || !(pi.DisplayName == "::ALBUMS")) && (queryPI.Type != pathItem.PathType.ROOT || !(pi.DisplayName == "Camera_Upload")))
				{
					if (_exceptList != null && _exceptList.FirstOrDefault((string x) => x == pi.FolderPath) != null)
					{
						canAdd = false;
					}
					if (canAdd)
					{
						pathList.Add(pi);
					}
				}
			}
			Application.Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				if (pathList != null)
				{
					ObservableCollection<pathItem> objA = (Items = new ObservableCollection<pathItem>(pathList.OrderBy((pathItem f) => f.DisplayName)));
				}
				else
				{
					Items.Clear();
				}
			}));
		}

		/// <summary>
		/// Skips entries with an empty name; the name is the full path, and its file-name part is
		/// displayed. IsDir is set only for the exact string "true", so other entries are listed
		/// but cannot be opened. The exclusion list is not applied.
		/// </summary>
		private void parseUSBMetadata(Newtonsoft.Json.Linq.JObject jObj)
		{
			ObservableCollection<pathItem> pathList = new ObservableCollection<pathItem>();
			Newtonsoft.Json.Linq.JToken jToken = jObj.GetValue("list");
			if (jToken == null)
			{
				return;
			}
			foreach (Newtonsoft.Json.Linq.JObject item in jToken)
			{
				string name = item.GetValue("name", "");
				string is_folder = item.GetValue("is_folder", "");
				if (name != null && !(name == ""))
				{
					string fileName = PathHelper.GetFileName(name);
					pathItem pi = new pathItem(pathItem.PathType.USB, name, fileName);
					pi.IsDir = is_folder == "true";
					pathList.Add(pi);
				}
			}
			Application.Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				if (pathList != null)
				{
					ObservableCollection<pathItem> objA = (Items = new ObservableCollection<pathItem>(pathList.OrderBy((pathItem f) => f.DisplayName)));
				}
				else
				{
					Items.Clear();
				}
			}));
		}

		/// <summary>
		/// Cancel or a blank name does nothing, and only trailing whitespace is trimmed. Reserved
		/// names are refused only in the server's root folder; otherwise the folder is created
		/// under CurPathItem.
		/// </summary>
		public void CreateNewFolder()
		{
			SyvoTra.View.dialog.promptDialog dlg = new SyvoTra.View.dialog.promptDialog(Resources.files_enterfoldername);
			dlg.Owner = Application.Current.MainWindow;
			dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			if (dlg.ShowDialog().GetValueOrDefault() && !("" == dlg.ResponseText || dlg.ResponseText.Trim() == ""))
			{
				if (serverInfoManager.instance.ActiveServer == null)
				{
					return;
				}
				FCInfo fcinfo = serverInfoManager.instance.ActiveServer.shallowCopy();
				string folderName = dlg.ResponseText.TrimEnd();
				if (fcinfo.getRootFolder() == CurPathItem.FolderPath && ZendafenMisc.isReservedFolder(folderName))
				{
					this.dlg.Msg(Resources.files_createfolder_fail, Resources.files_createfolder_reserve);
				}
				else
				{
					// The busy indicator is hidden by CBnewfolder.
					mainWindowHelper.instance.showBusyIndicator();
					FileCruiserAPI.createFolder(CurPathItem.FolderPath + "/" + folderName, fcinfo, CBnewfolder);
				}
			}
		}

		/// <summary>
		/// The call fails when rtn equals "1" or FC-Fault equals "True"; a reply with neither rtn
		/// nor a fault counts as success. On success the current folder is reloaded as PATH_BUTTON,
		/// so history stays and the breadcrumb is cut back to the current item.
		/// </summary>
		private void CBnewfolder(Newtonsoft.Json.Linq.JObject jsonObj, System.Net.Http.Headers.HttpResponseHeaders headers, System.Net.WebHeaderCollection wcHeaders)
		{
			if (jsonObj == null)
			{
				mainWindowHelper.instance.hideBusyIndicator();
				dlg.jsonNull();
				return;
			}
			Newtonsoft.Json.Linq.JToken checkrtn = jsonObj.GetValue("rtn");
			string FCfault = jsonObj.GetValue("FC-Fault", "False");
			if (((checkrtn == null) ? "" : jsonObj.GetValue("rtn", "1")) == "1" || FCfault == "True")
			{
				mainWindowHelper.instance.hideBusyIndicator();
				dlg.Msg(Resources.com_error, Resources.files_createfolder_fail);
				return;
			}
			mainWindowHelper.instance.hideBusyIndicator();
			Application.Current.Dispatcher.BeginInvoke(new Action(delegate
			{
				processPathItem(CurPathItem, TriggerType.PATH_BUTTON);
			}));
		}

		private void sharedFolderUpdatedHandler()
		{
		}
	}
}
