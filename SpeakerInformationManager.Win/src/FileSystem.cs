/*
 * Adapts System.IO directory and file operations to the core file-system interfaces, and adds a
 * holder for the app-data and temp directory paths. Each IoDirectory and IoFile method except
 * Exists forwards to an underscore method. That method runs the System.IO call in a try block and
 * wraps any failure in a new Exception with message "IO" and the original as InnerException. It
 * then rethrows that exception through _ThrowExceptionIfExists after the try. Callers therefore
 * see one exception type for every IO failure and must inspect InnerException to tell the causes
 * apart.
 */
using System;
using System.IO;

namespace SpeakerInformationManager.Win {
    /// <summary>
    /// Only stores the two paths given at construction; nothing here checks that they exist or
    /// creates them.
    /// </summary>
    public class IoFileSystem : Core.Interfaces.IFileSystem {
        public IoFileSystem( string appDataDirectory, string tempDirectory ) {
            this.AppDataDirectory = appDataDirectory;
            this.TempDirectory = tempDirectory;
        }
        public string AppDataDirectory {
            get;
            set;
        }

        public string TempDirectory {
            get;
            set;
        }
    }

    public sealed class IoDirectory : Core.Interfaces.IDirectory {
        /// <summary>
        /// Not wrapped: Directory.Exists returns false instead of throwing for null, invalid or
        /// inaccessible paths.
        /// </summary>
        public bool Exists( string path ) {
            return Directory.Exists( path );
        }

        public string CreateDirectory( string path ) {
            return _CreateDirectory( path );
        }

        public void Delete( string path ) {
            _Delete( path );
        }

        public void Delete( string path, bool recursive ) {
            _Delete( path, recursive );
        }

        public string GetParent( string path ) {
            return _GetParent( path );
        }

        public string[] GetDirectories( string path ) {
            return _GetDirectories( path );
        }

        /// <summary>
        /// Public like the wrapper that calls it, so a direct call behaves the same. Returns the
        /// full path of the directory, and a directory that already exists is not an error.
        /// </summary>
        public string _CreateDirectory( string path ) {
            string returnValue = null;
            Exception exception = null;

            try {
                returnValue = Directory.CreateDirectory( path ).FullName;
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
            return returnValue;
        }

        /// <summary>
        /// Non-recursive, so a directory that still holds files or subdirectories makes
        /// Directory.Delete throw, which arrives as the "IO" exception.
        /// </summary>
        public void _Delete( string path ) {
            Exception exception = null;

            try {
                Directory.Delete( path );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
        }

        public void _Delete( string path, bool recursive ) {
            Exception exception = null;

            try {
                Directory.Delete( path, recursive );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
        }

        public string _GetParent( string path ) {
            string returnValue = null;
            Exception exception = null;

            try {
                // Directory.GetParent returns null for a root such as C:\, so FullName then throws
                // NullReferenceException, which is wrapped like any other IO failure.
                returnValue = Directory.GetParent( path ).FullName;
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
            return returnValue;
        }

        public string[] _GetDirectories( string path ) {
            string[] returnValue = null;
            Exception exception = null;

            try {
                // Lists only immediate subdirectories, each prefixed with the given path.
                returnValue = Directory.GetDirectories( path );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
            return returnValue;
        }

        /// <summary>
        /// Throwing here, outside the catch, starts the new exception's stack trace at this point;
        /// the failing call's trace survives only in InnerException.
        /// </summary>
        private void _ThrowExceptionIfExists(Exception exception)
        {
            if(exception != null) {
                throw exception;
            }
        }
    }

    public sealed class IoFile : Core.Interfaces.IFile {
        public bool Exists( string path ) {
            return File.Exists( path );
        }

        public void Copy( string sourceFileName, string destFileName ) {
            // Passes overwrite false, so an existing destination file makes the copy fail with the
            // "IO" exception.
            _Copy( sourceFileName, destFileName, false );
        }

        public void Copy( string sourceFileName, string destFileName, bool overwrite ) {
            _Copy( sourceFileName, destFileName, overwrite );
        }

        public void Move( string sourceFileName, string destFileName ) {
            _Move( sourceFileName, destFileName );
        }

        public void Delete( string path ) {
            _Delete( path );
        }

        /// <summary>
        /// File.Create empties an existing file. The returned stream stays open and is never
        /// disposed here, so the caller must close it to release the file handle.
        /// </summary>
        public Stream Create( string path ) {
            return _Create( path );
        }

        public Stream OpenRead( string path ) {
            return _OpenRead( path );
        }

        public void CopyTo( Stream sourceStream, Stream destStream ) {
            _CopyTo( sourceStream, destStream );
        }

        public long GetSize( string path ) {
            return _GetSize( path );
        }

        public void Replace( string sourceFileName, string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors ) {
            _Replace( sourceFileName, destinationFileName, destinationBackupFileName, ignoreMetadataErrors );
        }

        private Stream _Create( string path ) {
            Stream returnValue = null;
            Exception exception = null;

            try {
                returnValue = File.Create( path );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
            return returnValue;
        }

        private Stream _OpenRead( string path ) {
            Stream returnValue = null;
            Exception exception = null;

            try {
                returnValue = File.OpenRead( path );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
            return returnValue;
        }

        private void _Delete( string path ) {
            Exception exception = null;

            try {
                File.Delete( path );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
        }

        private void _Move( string sourceFileName, string destFileName ) {
            Exception exception = null;

            try {
                File.Move( sourceFileName, destFileName );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
        }

        private void _Copy( string sourceFileName, string destFileName, bool overwrite ) {
            Exception exception = null;

            try {
                File.Copy( sourceFileName, destFileName, overwrite );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
        }

        private void _CopyTo( Stream sourceStream, Stream destStream ) {
            Exception exception = null;

            try {
                // Rewinding first copies the whole source whatever its current position, and a
                // non-seekable source throws NotSupportedException here, wrapped as "IO". The
                // destination is not rewound, so data is written from its current position.
                sourceStream.Seek(0, SeekOrigin.Begin);
                sourceStream.CopyTo( destStream );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
        }

        private long _GetSize( string path ) {
            // The 0 is never returned on failure because the helper throws first; FileInfo.Length
            // throws FileNotFoundException for a missing file.
            long returnValue = 0;
            Exception exception = null;

            try {
                returnValue = new FileInfo( path ).Length;
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
            return returnValue;
        }

        private void _Replace( string sourceFileName, string destinationFileName, string destinationBackupFileName, bool ignoreMetadataErrors ) {
            Exception exception = null;

            try {
                // File.Replace puts the source's contents at the destination and removes the
                // source. It saves the old destination under the backup name unless that name is
                // null.
                File.Replace( sourceFileName, destinationFileName, destinationBackupFileName, ignoreMetadataErrors );
            } catch( Exception e ) {
                exception = new Exception("IO", e);
            }

            _ThrowExceptionIfExists( exception );
        }

        /// <summary>
        /// Same rule as the directory helper: rethrows only a non-null wrapped exception.
        /// </summary>
        private void _ThrowExceptionIfExists(Exception exception)
        {
            if(exception != null) {
                throw exception;
            }
        }
    }
}
