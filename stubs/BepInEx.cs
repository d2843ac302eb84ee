// Stand-in for BepInEx (the mod loader): the plugin base class, its attributes, the plugin log and the loader's step
// that records each plugin's info under its GUID and adds the plugins to its manager object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }

		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInDependency : Attribute
	{
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }

		public BepInDependency(string DependencyGUID, DependencyFlags Flags)
		{
			this.DependencyGUID = DependencyGUID;
			this.Flags = Flags;
		}
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }

		protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
	}

	public sealed class PluginInfo
	{
		public BepInPlugin Metadata { get; internal set; }
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
		static readonly GameObject Manager = new GameObject("BepInEx_Manager");

		/// <summary>
		/// Records every plugin's info under its GUID, then adds each plugin to the manager object, which runs its Awake.
		/// </summary>
		public static void Load(params Type[] plugins)
		{
			foreach (BepInPlugin metadata in plugins.Select(plugin => plugin.GetCustomAttribute<BepInPlugin>())) PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
			foreach (Type plugin in plugins) Manager.AddComponent(plugin);
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		/// <summary>
		/// Every line written by any source, in order.
		/// </summary>
		public static readonly List<string> Lines = new List<string>();
		public string SourceName { get; }

		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);

		void Write(string level, object data)
		{
			string line = $"[{level,-7}:{SourceName,10}] {data}";
			lock (Lines) Lines.Add(line);
			Console.WriteLine(line);
		}
	}
}
