using System;
using System.Threading;

namespace DalveZa
{
    // Impide que se abran dos launchers a la vez: con dos instalaciones en marcha peleando
    // por los mismos archivos se corrompería el juego.
    public static class Bloqueo
    {
        private static Mutex _mutex;

        // intenta coger el bloqueo; espera hasta "segundos" a que se libere
        public static bool Tomar(int segundos)
        {
            try
            {
                // "Local\" limits the name to the current session, so each logged-in session has
                // its own lock.
                _mutex = new Mutex(false, "Local\\DalveZaLauncher");
                try
                {
                    return _mutex.WaitOne(TimeSpan.FromSeconds(segundos));
                }
                catch (AbandonedMutexException)
                {
                    // The thread that receives this exception now owns the mutex.
                    return true;   // estaba suelto y abandonado: es nuestro
                }
            }
            catch
            {
                return true;
            }
        }

        public static void Soltar()
        {
            // ReleaseMutex throws when the calling thread does not own the mutex. That error is
            // ignored.
            try { if (_mutex != null) _mutex.ReleaseMutex(); }
            catch { }
        }
    }
}
