using System;
using System.IO;
using DallaNo.Interop;

namespace DallaNo
{
	/// <summary>
	/// Keeps the messages at or above the level that config.xml's logging section names, and those
	/// of the mouse and printing sources only where it turns them on; writes them to its file
	/// (relative to the profile directory) and raises evtMessage. Until the config is read it keeps
	/// everything but those sources, and writes no file.
	/// </summary>
	class DefaultLogger
	{
		eLogLevel? m_level;
		StreamWriter m_file;

		static XmlConfig.Logging config { get { return XmlConfig.instance?.logging; } }

		public event Action<eLogLevel, string> evtMessage;

		/// <summary>
		/// The config's level until one is set here.
		/// </summary>
		public eLogLevel level
		{
			get { return m_level ?? config?.eLevel ?? eLogLevel.Debug; }
			set { m_level = value; }
		}

		public bool hasFilter(eSourceFilter filter)
		{
			switch (filter)
			{
				case eSourceFilter.MouseInput: return config?.mouseInput == true;
				case eSourceFilter.Printing: return config?.printing == true;
			}
			return true;
		}

		public void logMessage(eLogLevel lvl, eSourceComponent source, eSourceFilter filter, string message)
		{
			if (lvl > level || !hasFilter(filter))
				return;
			var path = config?.filePath;
			if (path.notEmpty())
				lock (this)
				{
					if (m_file == null)
					{
						path = AppSettings.appDataFile(path);
						Directory.CreateDirectory(Path.GetDirectoryName(path));
						// Shared, so that a second instance of the program can log too.
						m_file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
					}
					m_file.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}", DateTime.Now, lvl, source, message);
				}
			evtMessage?.Invoke(lvl, message);
		}
	}
}
