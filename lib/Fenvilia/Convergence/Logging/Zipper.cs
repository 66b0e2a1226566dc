using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

namespace Fenvilia.Convergence.Logging
{
	internal class _ZipFile
	{
		public void ZipFile(string _Namefile, string _NamefileZip)
		{
            Crc32 crc = new Crc32();

			ZipOutputStream str = new ZipOutputStream(File.Create(_NamefileZip));
			str.SetLevel(6);

			string file = _Namefile;

			FileStream fs = File.OpenRead(file);
			byte[] data = new byte[fs.Length];

			fs.Read(data, 0, data.Length);

            LogManager.WriteLine("*** *** *** *** *** *** *** *** *** *** *** *** *** *** ***");
            LogManager.WriteLine("[ZIP] Read " + fs.Length + " bytes");

            ZipEntry entry = new ZipEntry("Fenvilia" + file);

          
            entry.DateTime = DateTime.Now;

            // set Size and the crc, because the information
            // about the size and crc should be stored in the header
            // if it is not set it is automatically written in the footer.
            // (in this case size == crc == -1 in the header)
            // Some ZIP programs have problems with zip files that don't store
            // the size and crc in the header.
            entry.Size = fs.Length;
			fs.Close();

			crc.Reset();
			crc.Update(data);
			entry.Crc = crc.Value;

			str.PutNextEntry(entry);

			str.Write(data, 0, data.Length);

			str.Finish();
            LogManager.WriteLine("[ZIP] Write " + str.Length + " bytes");
            LogManager.WriteLine("*** *** *** *** *** *** *** *** *** *** *** *** *** *** ***");

            str.Close();
		}
	}
}
