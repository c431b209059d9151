/*
 * Base type for aggregation files stored as XML. It carries a version and a name, saves itself
 * under a root node named after its runtime type, and loads into a new instance of the requested
 * derived type. Derived types extend Serialize and Deserialize for their own elements and rely on
 * these overrides for Version and Name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;

namespace Zenlelio.WELVIREL.PiWeb.DataAggregation
{
	public abstract class DataAggregationRawDataFile : IExtendedSerializable
	{
		/// <summary>
		/// Assembly version of this library; it is stamped into every saved file and serves as the
		/// upper bound when loading.
		/// </summary>
		public static readonly Version SaveVersion = Assembly.GetAssembly( typeof( DataAggregationRawDataFile ) ).GetName().Version;
		protected static readonly ILog Log = LogManager.GetLogger("DataSummarizationRawDataFile");

		public DataAggregationRawDataFile()
		{
			Version = SaveVersion;
		}

		public Version Version { get; private set; }

		public string Name { get; set; }

		public abstract string FileExtension { get; }

		private static T LoadCore<T>(Stream stream, string fileName)
			where T : DataAggregationRawDataFile
		{
			// T needs a public parameterless constructor.
			var rawDataFile = Activator.CreateInstance<T>();

			Deserializer.CreateXmlStreamDeserializer(stream).Deserialize(rawDataFile);

			// Set after deserialization, so the file name overrides any Name element read from the
			// content.
			rawDataFile.Name = Path.GetFileNameWithoutExtension(fileName);

			return rawDataFile;
		}

		[DebuggerStepThrough]
		public static T Load<T>(Stream stream, string fileName)
			where T : DataAggregationRawDataFile
		{
			try
			{
				return LoadCore<T>(stream, fileName);
			}
			catch (Exception ex)
			{
				Log.Error($"Unable to load {typeof(T).Name}", ex);
				throw;
			}
		}

		/// <summary>
		/// Returns null when the file does not exist; read errors are logged and rethrown.
		/// </summary>
		public static T Load<T>(string path)
			where T : DataAggregationRawDataFile
		{
			try
			{
				if (File.Exists(path))
				{
					using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
						return LoadCore<T>(stream, path);
				}

				Log.Error($"No {typeof(T).Name} found at '{path}'");
			}
			catch (Exception ex)
			{
				Log.Error($"Unable to load {typeof(T).Name} from '{path}'", ex);
				throw;
			}

			return null;
		}

		private void SaveCore(Stream stream)
		{
			using (var settingsWriter = Serializer.CreateXmlStreamSerializer(stream))
			{
				settingsWriter.PushNode( GetType().Name );
				Serialize( settingsWriter );
				settingsWriter.PopNode();
			}
		}

		public void Save(Stream stream)
		{
			try
			{
				SaveCore(stream);
			}
			catch (Exception ex)
			{
				Log.Error($"Unable to save {GetType().Name}", ex);
				throw;
			}
		}

		public void Save(string path)
		{
			try
			{
				using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
					SaveCore(stream);
			}
			catch (Exception ex)
			{
				Log.Error($"Unable to save {GetType().Name} to '{path}'", ex);
				throw;
			}
		}

		#region Implementation of ISerializable / IExtendedSerializable

		public virtual void Serialize( IWritableNode node )
		{
			// Saving restamps the version, so a file loaded from an older version is written back
			// as SaveVersion.
			Version = SaveVersion;
			node.WriteStringElement("Version", Version.ToString());

			if (!string.IsNullOrEmpty(Name))
				node.WriteStringElement(nameof(Name), Name);
		}

		public virtual bool Deserialize( IReadableNode node )
		{
			switch (node.Name)
			{
				case "Version":
					// Example with SaveVersion 3.2: files at 3.2.9 or 2.9 load, while 3.3 or 4.0
					// throw. Build and revision numbers are not compared.
					Version = new Version(node.ReadStringElement());

					// Only load settings if the .save version is backward compatible
					if (Version.Major > SaveVersion.Major || (Version.Major == SaveVersion.Major && Version.Minor > SaveVersion.Minor))
						throw new DataAggregationSettingsTooNewException(Version, SaveVersion);
					node.Context.SetVersion(Version);

					break;

				case nameof(Name):
					Name = node.ReadStringElement();
					break;

				// Unknown elements return false so that a derived override can handle them itself.
				default:
					return false;
			}

			return true;
		}

		public virtual void BeginDeserialization( Version version )
		{
		}

		public virtual void EndDeserialization( Version version )
		{
		}

		#endregion
	}
}
