using System;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Every preference is stored as a string in the global config handler and read back on each
    /// access, so nothing is cached here. Booleans use the literal strings "true" and "false".
    /// </summary>
    public class GeneralSettings
    {
        private const string MaximumListSizeConfigKey = "AppPreference_MaxRecentItems" ;
        private const string DefaultMaximumListSize = "20" ;

        private const string ManageVisualEffectsConfigKey = "AppPreference_ManageVisualEffects" ;
        private const string DefaultManageVisualEffects = "true" ;

        private const string BlankHostScreenConfigKey = "AppPreference_BlankHostScreen" ;
        private const string DefaultBlankHostScreen = "false" ;

        private const string SuppressHostConsoleInputConfigKey = "AppPreference_SuppressHostConsoleInput" ;
        private const string DefaultSuppressHostConsoleInput = "false" ;

        private const string EnableManualEntryTabConfigKey = "AppPreference_EnableManualEntryTab" ;
        private const string DefaultEnableManualEntryTab = "false" ;

            private const string EnableAutoShareClipboardConfigKey = "AppPreference_EnableAutoShareClipboard" ;
            private const string DefaultEnableAutoShareClipboard = "true" ;

        private const string FitModeConfigKey = "AppPreference_FitMode" ;
        private const string DefaultFitMode = "0" ;

        /// <summary>
        /// Seeds a default only for a key whose stored value is null, so values a user already
        /// saved are kept when a new instance is created.
        /// </summary>
        public GeneralSettings()
        {
            // One out variable is reused for each key. Every GetValue call assigns it before it is
            // tested.
            string Value ;
            // Initialize with defaults if they're not already set
            Mono.Utility.PrxConfig.Global.Handler.GetValue ( MaximumListSizeConfigKey, out Value ) ;
            if ( Value == null )
            {
                Mono.Utility.PrxConfig.Global.Handler.SetValue ( MaximumListSizeConfigKey, DefaultMaximumListSize ) ;
            }

            Mono.Utility.PrxConfig.Global.Handler.GetValue ( ManageVisualEffectsConfigKey, out Value ) ;
            if ( Value == null )
            {
                Mono.Utility.PrxConfig.Global.Handler.SetValue ( ManageVisualEffectsConfigKey, DefaultManageVisualEffects ) ;
            }

            Mono.Utility.PrxConfig.Global.Handler.GetValue ( SuppressHostConsoleInputConfigKey, out Value ) ;
            if ( Value == null )
            {
                Mono.Utility.PrxConfig.Global.Handler.SetValue ( SuppressHostConsoleInputConfigKey, DefaultSuppressHostConsoleInput ) ;
            }

            Mono.Utility.PrxConfig.Global.Handler.GetValue ( FitModeConfigKey, out Value ) ;
            if ( Value == null )
            {
                Mono.Utility.PrxConfig.Global.Handler.SetValue ( FitModeConfigKey, DefaultFitMode ) ;
            }

            Mono.Utility.PrxConfig.Global.Handler.GetValue ( EnableManualEntryTabConfigKey, out Value ) ;
            if ( Value == null )
            {
                Mono.Utility.PrxConfig.Global.Handler.SetValue ( EnableManualEntryTabConfigKey, DefaultEnableManualEntryTab ) ;
            }

                Mono.Utility.PrxConfig.Global.Handler.GetValue ( EnableAutoShareClipboardConfigKey, out Value ) ;
                if ( Value == null )
                {
                    Mono.Utility.PrxConfig.Global.Handler.SetValue ( EnableAutoShareClipboardConfigKey, DefaultEnableAutoShareClipboard ) ;
                }
        }

        public int MaximumListSize
        {
            get
            {
                lock ( this )
                {
                    string Value ;
                    Mono.Utility.PrxConfig.Global.Handler.GetValue ( MaximumListSizeConfigKey, out Value ) ;
                    // int.Parse throws if the stored text is not an integer. The default "20"
                    // parses to 20.
                    return int.Parse ( Value ) ;
                }
            }
            set
            {
                lock ( this )
                {
                    // Stored as invariant digits, for example 20 becomes "20", so the getter can
                    // parse it back.
                    Mono.Utility.PrxConfig.Global.Handler.SetValue ( MaximumListSizeConfigKey, $"{value}" ) ;
                }

                // Listeners are notified after the lock is released, so a handler that reads a
                // setting does not run while this instance is locked.
                NotifySettingsChanged() ;
            }
        }

        public bool ManageVisualEffects
        {
            get
            {
                lock ( this )
                {
                    string Value ;
                    Mono.Utility.PrxConfig.Global.Handler.GetValue ( ManageVisualEffectsConfigKey, out Value ) ;
                    // Only the exact lowercase "true" counts as enabled. A missing value, "True"
                    // or any other text reads as false.
                    return ( Value == "true" ) ;
                }
            }
            set
            {
                lock ( this )
                {
                    Mono.Utility.PrxConfig.Global.Handler.SetValue ( ManageVisualEffectsConfigKey, ( value ? "true" : "false" ) ) ;
                }

                NotifySettingsChanged() ;
            }
        }

        public bool BlankHostScreen
        {
            get
            {
                lock ( this )
                {
                    string Value ;
                    Mono.Utility.PrxConfig.Global.Handler.GetValue ( BlankHostScreenConfigKey, out Value ) ;
                    return ( Value == "true" ) ;
                }
            }
            set
            {
                lock ( this )
                {
                    Mono.Utility.PrxConfig.Global.Handler.SetValue ( BlankHostScreenConfigKey, ( value ? "true" : "false" ) ) ;
                }

                NotifySettingsChanged() ;
            }
        }

        public bool SuppressHostConsoleInput
        {
            get
            {
                lock ( this )
                {
                    string Value ;
                    Mono.Utility.PrxConfig.Global.Handler.GetValue ( SuppressHostConsoleInputConfigKey, out Value ) ;
                    return ( Value == "true" ) ;
                }
            }
            set
            {
                lock ( this )
                {
                    Mono.Utility.PrxConfig.Global.Handler.SetValue ( SuppressHostConsoleInputConfigKey, ( value ? "true" : "false" ) ) ;
                }

                NotifySettingsChanged() ;
            }
        }

        /// <summary>
        /// The numeric values are what is persisted under FitModeConfigKey. Renumbering them would
        /// change how saved settings are read.
        /// </summary>
        public enum FitModeType
        {
            Fit1To1 = 0,
            FitToWindow = 1
        }

        public FitModeType FitMode
        {
            get
            {
                lock ( this )
                {
                    string Value ;
                    Mono.Utility.PrxConfig.Global.Handler.GetValue ( FitModeConfigKey, out Value ) ;
                    int FitModeInt = int.Parse ( Value ) ;
                    // Any integer outside 0..1 falls back to Fit1To1 instead of producing an
                    // undefined enum value. For example, a stored "5" reads as Fit1To1. Text that
                    // is not a number still makes int.Parse throw.
                    if ( FitModeInt >= 0 && FitModeInt <= 1 )
                    {
                        return ( FitModeType ) FitModeInt ;
                    }
                    else
                    {
                        return FitModeType.Fit1To1 ;
                    }
                }
            }
            set
            {
                lock ( this )
                {
                    // Persists the enum's integer value, for example FitToWindow is stored as "1".
                    Mono.Utility.PrxConfig.Global.Handler.SetValue ( FitModeConfigKey, ( ( int ) value ).ToString () ) ;
                }

                NotifySettingsChanged() ;
            }
        }

        public bool EnableManualEntryTab
        {
            get
            {
                lock (this)
                {
                    string value;
                    Mono.Utility.PrxConfig.Global.Handler.GetValue(EnableManualEntryTabConfigKey, out value);
                    // Reads only; the stored default is "false" unless the key was set elsewhere.
                    return (value == "true");
                }
            }
        }

            public bool EnableAutoShareClipboard
            {
                get
                {
                    lock ( this )
                    {
                        string Value ;
                        Mono.Utility.PrxConfig.Global.Handler.GetValue ( EnableAutoShareClipboardConfigKey, out Value ) ;
                        return ( Value == "true" ) ;
                    }
                }
                set
                {
                    lock ( this )
                    {
                        Mono.Utility.PrxConfig.Global.Handler.SetValue ( EnableAutoShareClipboardConfigKey, ( value ? "true" : "false" ) ) ;
                    }

                    NotifySettingsChanged() ;
                }
            }

        public event System.EventHandler SettingsChanged ;
        /// <summary>
        /// Raised synchronously on the thread that assigned the property. Sender is this instance
        /// and the args carry no data.
        /// </summary>
        private void NotifySettingsChanged ()
        {
            if ( SettingsChanged != null )
            {
                SettingsChanged ( this, new EventArgs () ) ;
            }
        }

        /// <summary>
        /// Created when the type is first used, which runs the constructor and seeds the defaults
        /// into the global config at that point.
        /// </summary>
        public static GeneralSettings Instance = new GeneralSettings () ;
    }
}
