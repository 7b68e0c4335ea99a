using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DallaNo.Interop;

namespace DallaNo.Interop
{
	/// <summary>
	/// Wraps iLayers, the slicing result.
	/// </summary>
	class Layers
	{
		readonly iLayers i;
		readonly sLayersMetadata m_meta;

		public Layers(iLayers impl)
		{
			i = impl;
			var meta = new sLayersMetadata { cbStruct = Marshal.SizeOf<sLayersMetadata>() };
			i.getMetadata(ref meta);
			m_meta = meta;
		}

		public int getLayersCount() => m_meta.totalLayers;

		public int umLayerThickness => m_meta.nominalLayerMicrons;

		/// <param name="software">True for the projector window.</param>
		public LayersView createView(bool software) => new LayersView(i.getView(software));

		public void kompress(ProgressDelegate progress) => i.kompress(progress);

		public void save(string path)
		{
			using(var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
			using(var la = new LayersArchive(fs))
				i.save(la);
		}

		public void autosave() => save(AppSettings.autosave());

		public void setupGradient(sProjectorConfig config) => i.setupProjector(ref config);
	}

	/// <summary>
	/// A saved job (.solus): a zip holding the metadata and each layer frame as an entry.
	/// </summary>
	class LayersArchive : iLayersArchive, IDisposable
	{
		readonly ZipArchive m_zip;
		readonly iLayersReadProgress m_progress;
		const string metadataEntry = "metadata";

		static string entryName(int nLayer, eFrameKind kind) => nLayer + "." + kind;

		/// <summary>
		/// Writes a new archive to the stream.
		/// </summary>
		public LayersArchive(Stream stm)
		{
			m_zip = new ZipArchive(stm, ZipArchiveMode.Create, true);
		}

		/// <summary>
		/// Reads an archive, telling the progress what has been read.
		/// </summary>
		public LayersArchive(Stream stm, iLayersReadProgress progress)
		{
			m_zip = new ZipArchive(stm, ZipArchiveMode.Read, true);
			m_progress = progress;
		}

		void write(string name, byte[] data, int count)
		{
			using(var s = m_zip.CreateEntry(name, CompressionLevel.Fastest).Open())
				s.Write(data, 0, count);
		}

		ZipArchiveEntry entry(string name) => m_zip.GetEntry(name) ?? throw new InvalidDataException("The job file has no " + name);

		void read(string name, byte[] data, int count)
		{
			using(var s = entry(name).Open())
				s.ReadExactly(data, 0, count);
		}

		void iLayersArchive.writeMetadata(ref sLayersMetadata metadata)
		{
			var b = new byte[Marshal.SizeOf<sLayersMetadata>()];
			MemoryMarshal.Write(b, in metadata);
			write(metadataEntry, b, b.Length);
		}

		void iLayersArchive.writeLayer(int nLayer, eFrameKind kind, byte[] pData, int cbData) => write(entryName(nLayer, kind), pData, cbData);

		void iLayersArchive.readMetadata(ref sLayersMetadata metadata)
		{
			var b = new byte[Marshal.SizeOf<sLayersMetadata>()];
			read(metadataEntry, b, b.Length);
			metadata = MemoryMarshal.Read<sLayersMetadata>(b);
			m_progress?.haveMetadata(ref metadata);
		}

		void iLayersArchive.readLayerSize(int nLayer, eFrameKind kind, out int pSize) => pSize = (int)entry(entryName(nLayer, kind)).Length;

		void iLayersArchive.readLayer(int nLayer, eFrameKind kind, byte[] pData, int cbData)
		{
			read(entryName(nLayer, kind), pData, cbData);
			m_progress?.haveLayer(nLayer, kind);
		}

		public void Dispose() => m_zip.Dispose();
	}
}

namespace DallaNo
{
	/// <summary>
	/// Wraps iLayersView: shows a layer in a D3DImage. In namespace DallaNo so that the callers,
	/// which also import DallaNo.Views, find it rather than the LayersView control.
	/// </summary>
	class LayersView
	{
		readonly iLayersView i;

		public LayersView(iLayersView impl)
		{
			i = impl;
		}

		/// <summary>
		/// False when the engine had no frame of that layer to show.
		/// </summary>
		/// <param name="newTexture">Attach the engine's back buffer to the image anew.</param>
		public bool presentLayer(int layer, D3DImage image, bool onlyTips, bool newTexture)
		{
			if(i.previewLayer(layer, onlyTips) != api.S_OK)
				return false;
			return present(image, newTexture);
		}

		bool present(D3DImage image, bool newTexture)
		{
			image.Lock();
			try {
				if(newTexture) {
					var hr = i.GetBackBuffer(out IntPtr surface);
					if(hr < 0)
						return false;
					image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, surface);
				}
				image.AddDirtyRect(new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight));
				return true;
			}
			finally {
				image.Unlock();
			}
		}

		public void SetFrontBufferAvailable(bool available) => i.SetFrontBufferAvailable(available);

		/// <summary>
		/// After a device reset the image needs the engine's new back buffer.
		/// </summary>
		public void recoverAfterReset(D3DImage image) => present(image, true);
	}
}
