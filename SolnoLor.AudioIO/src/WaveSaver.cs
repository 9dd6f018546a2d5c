/*
 * Writes PCM audio to an IFileStream as a WAV file. The constructor reserves 44 bytes for the
 * header, and each addData call appends sample bytes and adds them to a running count. finalize
 * then seeks back and fills in the RIFF header from that count before closing the stream. Call
 * finalize, or Dispose, which calls it, only after the last data is added, because the header
 * sizes are taken from byteCount at that moment.
 */
using System;
using System.Text;
using SolnoLor.Common.Interfaces;
using System.IO;

namespace SolnoLor.AudioIO
{
	public class WaveSaver : SolnoLor.Common.Interfaces.IAudioRecorder, IDisposable
	{
		/// <summary>
		/// Number of sample-data bytes written so far, not counting the 44-byte header; finalize
		/// uses it for both size fields.
		/// </summary>
		private long byteCount;
		private IFileStream fileStream;
		private bool finalized;
		private int samplesPerSecond;
		private short bitsPerSample;
		private short channels;
		public WaveSaver(IFileStream savestream, int SamplesPerSecond, short BitsPerSample, short Channels)
		{
			this.samplesPerSecond = SamplesPerSecond;
			this.bitsPerSample = BitsPerSample;
			this.channels = Channels;

			byteCount = 0;

			fileStream = savestream;

			//write placeholder header
			byte[] headerPlaceholder = new byte[44];
			// Reserves the bytes the header will take, so sample data starts at offset 44 and
			// finalize can overwrite this region in place.
			fileStream.write(headerPlaceholder, 0, headerPlaceholder.Length);
		}

		/// <summary>
		/// Dynamically calculate the file size
		/// </summary>
		public float getFileSizeKB()
		{
			// Adds the 36 header bytes that follow the RIFF size field, e.g. 1024 data bytes give
			// (1024+36)/1024 ≈ 1.04 KB.
			return (float)(byteCount+36) / 1024.0f;
		}
		public void addData(short[] data)
		{
			// Each short becomes two bytes in BitConverter order, e.g. 3 samples make a 6-byte
			// buffer written in one call.
			byte[] temp = new byte[data.Length * 2];

			for (int i = 0; i < data.Length; i++)
			{
				byte[] bytes = BitConverter.GetBytes(data[i]);
				temp[i * 2] = bytes[0];
				temp[i * 2 + 1] = bytes[1];
			}

			//use other method to write data to disk
			addData(temp);

		}
		public void addData(byte[] data)
		{
			byteCount += data.Length;
			fileStream.write(data, 0, data.Length);
		}

		public void addAudioData(short[] audioData) {
			addData(audioData);
		}

		public void finalize()
		{
			if (finalized)
				return;
			finalized = true;
			// Rewinds to the placeholder; the fields written below total exactly 44 bytes,
			// matching the constructor's reservation.
			fileStream.seek(0, SeekOrigin.Begin);
			//"RIFF"
			byte[] riff = { 0x52, 0x49, 0x46, 0x46 };
			//"WAVE"
			byte[] wave = { 0x57, 0x41, 0x56, 0x45 };
			//"fmt"
			byte[] fmt = { 0x66, 0x6D, 0x74, 0x20 };
			//"data"
			byte[] data = { 0x64, 0x61, 0x74, 0x61 };

			// The RIFF size covers everything after its own 8 bytes, which is 36 header bytes plus
			// the data, so 88200 data bytes give 88236.
			UInt32 mFileStreamSize = (uint)(byteCount + 36);
			UInt16 bytesPerSample = (UInt16)(bitsPerSample / 8);
			// For 16-bit stereo this gives 2 bytes per sample and a block align of 4, so at 44100
			// Hz the byte rate written below is 176400.
			UInt16 blockAlign = (UInt16)(bytesPerSample * channels);

			//write
			fileStream.write(riff, 0, riff.Length);
			fileStream.write(BitConverter.GetBytes(mFileStreamSize), 0, 4);
			fileStream.write(wave, 0, wave.Length);
			fileStream.write(fmt, 0, fmt.Length);
			fileStream.write(BitConverter.GetBytes((UInt32)16), 0, 4);
			fileStream.write(BitConverter.GetBytes((UInt16)(1)), 0, 2);                         //encoding
			fileStream.write(BitConverter.GetBytes((UInt16)channels), 0, 2);
			fileStream.write(BitConverter.GetBytes((UInt32)samplesPerSecond), 0, 4);            //sample rate
			fileStream.write(BitConverter.GetBytes((UInt32)(blockAlign * samplesPerSecond)), 0, 4);                 //byte rate
			fileStream.write(BitConverter.GetBytes(blockAlign), 0, 2);             //block align
			fileStream.write(BitConverter.GetBytes((UInt16)bitsPerSample), 0, 2);
			fileStream.write(data, 0, data.Length);
			fileStream.write(BitConverter.GetBytes((UInt32)byteCount), 0, 4);

			// The stream is closed here, so nothing can be written through this instance
			// afterwards.
			fileStream.close();
		}

        #region IAudioRecorder implementation

        public void start() {
		}

		public void Dispose()
		{
			finalize ();
		}

		public string getRecordingFilePath() {
			throw new NotImplementedException ();
		}

		#endregion


	}
}
