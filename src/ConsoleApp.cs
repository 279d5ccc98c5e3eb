/*
 * Lets only one copy of the program run machine-wide by holding a named mutex, and logs
 * exceptions. On dispose it releases that mutex and flushes the log; when AcquireMutex failed,
 * _mutex stays null and nothing is released.
 */
using NLog;
using System;
using System.Reflection;
using System.Threading;

namespace CydeRex
{
    class ConsoleApp : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private Mutex _mutex = null;

        public ConsoleApp( string[] args ) {
            Assembly = Assembly.GetEntryAssembly();
        }

        public Assembly Assembly { get; }

        //one instance at a time, machine-wide
        public bool AcquireMutex() {
            var name = Assembly.GetName().Name;
            var mutex = new Mutex( false, @"Global\" + name );
            // The zero timeout makes this fail at once instead of blocking when another process
            // holds the mutex, and the unused handle is then disposed.
            if( !mutex.WaitOne( 0 ) ) {
                mutex.Dispose();
                _log.Info( "another instance of {0} is running", name );
                return false;
            }
            _mutex = mutex;
            return true;
        }

        public void HandleException( Exception ex ) {
            _log.Error( ex, ex.Message );
        }

        public void Dispose() {
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            LogManager.Flush();
        }
    }
}
