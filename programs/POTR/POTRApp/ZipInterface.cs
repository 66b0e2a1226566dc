using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Fenvilia.Convergence.Logging;


namespace POTRApp
{
   internal class cZipInterface
   {
       public cZipInterface()
       {

       }
        /// <summary>
        ///     Returns the Stream to a file that is inside a Zip archive. 
        /// Note: If file is not found, the method returns "null" 
        /// </summary>
        /// <param name="srtArchiveFile">the zip archive file full path.</param>
        /// <param name="strFile">file to be found in zip archive.</param>
        /// <param name="strPwd">Zip archive password.</param>
       public static Stream GetStreamFromZipArchive(string srtArchiveFile,
                                                    string strFile,
                                                    string strPwd)
       {
            try
            {
                // Open Zip archive
                ZipInputStream s = new ZipInputStream(File.OpenRead(srtArchiveFile));
                s.Password = strPwd;

                // Evaluate the file in archive 
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // The match is on the full entry name, including any folder path, using a
                    // culture-sensitive comparison.
                    if (strFile.CompareTo(theEntry.Name) == 0)
                    {
                        LogManager.WriteLine("POTR:ZipInt:GetZipStream()  file found: " + theEntry.Name );                       
                        // The caller receives the archive stream itself, positioned at the
                        // matching entry, so reading it yields that entry's decompressed data, and
                        // the caller must close it to release the archive file.
                        return s;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing archive or a null file name, also returns null,
                // so callers cannot tell it apart from "not found".
                LogManager.WriteLine("POTR:cZipInterface:GetStreamFromZipArchive()  Exception: " + ex.ToString());    
                return null;
            }
                
            // File not found in zip archive
            return null;
        }

       /// <summary>
       ///     Writes data from a Stream to a Zip file. 
       /// Note: The file inside the Zip archive has ALWAYS the same name. 
       /// </summary>
       /// <param name="srtArchiveFile">the zip archive file full path.</param>
       /// <param name="strFileName">File name inside zip archive.</param>
       /// <param name="strPwd">Zip archive password.</param>
       public static void WriteStreamToZipAchive(string srtArchiveFile,
                                                 string strFileName,
                                                 string strPwd,
                                                 Stream inStream)
       {
            // File.Create replaces any existing archive, so it only ever holds this one entry.
            try
            {
                // creates Zip archive 
                ZipOutputStream s = new ZipOutputStream(File.Create(srtArchiveFile));

                // setPassword encripts the zip file. 
                s.Password = strPwd;

                // Write data to zip file with "strFileName" inside. 
                ZipEntry entry = new ZipEntry(strFileName);
                s.PutNextEntry(entry);
                
                // Stream rom stream to zip in 512 byte buffer.
                byte[] buffer = new byte[512];
                int size = inStream.Read(buffer, 0, 512);
                // Read returns 0 only at the end of the input, so short reads are still written.
                while (size > 0)
                {
                    s.Write(buffer, 0, size);
                    size = inStream.Read(buffer, 0, 512);
                }
                
                // finalize zip archive
                s.Finish();
                s.Close();
            }
            catch (Exception ex)
            {
                // Failures are only logged, and a partly written archive may remain.
                LogManager.WriteLine("POTR:cZipInterface:WriteStreamToZipAchive()  Exception: " + ex.ToString());   
            }

       }
   }
}
