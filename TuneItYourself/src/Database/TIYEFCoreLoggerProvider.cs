/*
 * Collects recent warning-and-above log messages from Microsoft.Extensions.Logging into one static
 * in-memory list that the app can read back. Loggers made by CreateLogger all append to the same
 * list under a single lock, and the static properties read a copy, the last entry, the count or
 * the last timestamp under that lock. MinLogLevel filters messages before they are formatted. Only
 * Warning and above are ever stored, so lowering MinLogLevel does not add entries to the history.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;


namespace TuneItYourself.Database
{
    public class TIYEFCoreLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// The shared factory is built around its own provider instance, so loggers it hands out
        /// feed the static history.
        /// </summary>
        public static readonly LoggerFactory TIYEFCoreLoggerFactory = new LoggerFactory(new[] { new TIYEFCoreLoggerProvider() });
        public static bool AddToTIYDbContext { get; set; } = true;
        public static LogLevel MinLogLevel { get; set; } = LogLevel.Warning;

        /// <summary>
        /// Holds at most 32 entries, oldest first; every read and write goes through _logLock.
        /// </summary>
        static List<LogItem> _recentHistory = new List<LogItem>();
        static object _logLock = new object();

        public static List<LogItem> RecentHistory
        {
            get
            {
                lock ( _logLock )
                {
                    // Returns a snapshot so callers can enumerate it without holding the lock
                    // while loggers keep appending.
                    return _recentHistory.ToList();
                }
            }
        }
        public static LogItem LastMessage
        {
            get {
                lock ( _logLock )
                    return _recentHistory.LastOrDefault();
            }
        }
        public static int MessageCount
        {
            get {
                lock ( _logLock )
                    return _recentHistory.Count;
            }
        }

        public static DateTime LastMessageDateTime
        {
            get
            {
                lock ( _logLock )
                {
                    if ( _recentHistory.Count == 0 )
                        return DateTime.MinValue;
                    DateTime? dt = _recentHistory.LastOrDefault()?.DateTime;
                    return dt ?? DateTime.MinValue;
                }
            }
        }




        public class LogItem
        {
            public DateTime DateTime { get; set; }
            public string Message { get; set; }
        }

        public class TIYEFCoreLogger : ILogger
        {
            public string Name { get; set; }

            /// <summary>
            /// categoryName is ignored, so every logger reports the same fixed Name.
            /// </summary>
            public TIYEFCoreLogger ( string categoryName )
            {
                Name = "TIYEFCoreLogger";
            }

            public void Log<TState> ( LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter )
            {
                if ( !IsEnabled ( logLevel ) )
                {
                    return;
                }

                if ( formatter == null )
                {
                    throw new ArgumentNullException ( nameof ( formatter ) );
                }

                var message = formatter ( state, exception );


                // An empty message is still recorded when an exception accompanies it. The
                // exception's own text is stored only if the formatter includes it.
                if ( string.IsNullOrEmpty ( message ) && exception == null )
                {
                    return;
                }

                // The level is written again in the stored text, so a warning "x" is kept as
                // "Warning: Warning: TIYEFCoreLogger: x".
                string s = string.Format ( "{0}: {1}: {2}", logLevel, Name, message );

                if (logLevel >= LogLevel.Warning)
                {
                    lock (_logLock)
                    {
                        _recentHistory.Add (
                            new LogItem()
                            {
                            DateTime = DateTime.Now,
                            Message = string.Format ( "{0}: {1}", logLevel, s )
                            }  );

                        // Adding the 33rd entry drops the oldest one, so the count stays at 32.
                        if (_recentHistory.Count > 32)
                            _recentHistory.RemoveAt ( 0 );
                    }
                }
            }

            public bool IsEnabled ( LogLevel logLevel )
            {
                // With the default of Warning, Information and Debug calls return here before the
                // formatter runs.
                if (logLevel < MinLogLevel)
                    return false;

                return true;
            }

            public IDisposable BeginScope<TState> ( TState state )
            {
                // Scopes carry no state; each call returns a fresh object whose Dispose does
                // nothing.
                return new TIYEFCoreScope();
            }
        }

        public class TIYEFCoreScope : IDisposable
        {
            bool _disposed;

            protected virtual void Dispose ( bool disposing )
            {
                if ( !_disposed )
                {
                }
                _disposed = true;
            }

            public void Dispose ()
            {
                Dispose ( true );
                GC.SuppressFinalize ( this );
            }
        }

        bool _disposed;

        protected virtual void Dispose ( bool disposing )
        {
            if ( !_disposed )
            {
                if ( disposing )
                {
                    // This disposes the static factory that every provider instance shares, not
                    // just something owned by this instance.
                    TIYEFCoreLoggerFactory?.Dispose ();
                }
            }
            _disposed = true;
        }

        public void Dispose ()
        {
            Dispose ( true );
            GC.SuppressFinalize ( this );
        }

        #region ILoggerProvider
        public ILogger CreateLogger ( string categoryName ) =>
            new TIYEFCoreLogger ( categoryName );
        #endregion

    }
}
