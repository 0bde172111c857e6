/*
 * Gives the rest of the program typed access to per-user settings through one shared Settings
 * object. Each property forwards to the ApplicationSettingsBase indexer under a key equal to its
 * own name and casts the boxed result back to its declared type. On the first such read the base
 * class loads all values from its settings provider; for any value not yet stored it converts the
 * property's DefaultSettingValue text to that type. Writes change only the values in memory until
 * Save() is called on the same object. Nothing here checks ranges or allowed strings: whatever a
 * caller assigns is kept and later saved as given.
 */
namespace CyreNia.Properties
{
    /// <summary>
    /// The user's settings, kept in user.config between runs: window places, the theme, the AI
    /// choices and key, chart ranges, import choices, widths and folds of panels, the update check,
    /// where the live block sits, and the project folder and recent projects. Each is read and
    /// written through <see cref="Default"/>, and kept by <c>Save()</c>.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Built once, when the type is first used, so every caller of Default shares one set of
        /// values and one set of unsaved changes. Writes made here would not be carried by Save()
        /// on some other Settings instance, which holds its own values. Synchronized marks the
        /// instance so the base class locks around reading and writing its values, and returns that
        /// same instance, which is why the cast back to Settings holds. Creating the object does
        /// not read user.config yet; that waits for the first property access.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// The one entry point callers use: it hands back the shared instance from the static field
        /// rather than making a new one, so a value set through Default is seen by every later read
        /// through Default.
        /// </summary>
        public static Settings Default
        {
            get
            {
                // Returns the field as it is; nothing is loaded or checked here, so user.config is
                // first read inside whichever property is used first.
                return defaultInstance;
            }
        }

        /// <summary>
        /// User scoped, so the value can be written and is saved per user; the DebuggerNonUserCode
        /// mark lets a debugger set to Just My Code step over these accessors. Every property below
        /// carries the same two marks. The third gives the text the base class converts to the
        /// property's type when user.config holds no value; for a string property the text is used
        /// unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AiApiKey
        {
            get
            {
                // The indexer finds the value by name in the settings collection the base class
                // builds from these property names, so the key must match the property name
                // exactly; an unknown key throws SettingsPropertyNotFoundException rather than
                // creating a new setting. The indexer returns object, and the cast turns it back
                // into a string.
                return ((string)(this["AiApiKey"]));
            }
            set
            {
                // Setting through the indexer first raises the base class's SettingChanging event,
                // where a handler can cancel the write; if it is not cancelled the value is stored
                // and PropertyChanged is raised with this setting's name. The value reaches
                // user.config only at the next Save().
                this["AiApiKey"] = value;
            }
        }

        /// <summary>
        /// The three Ai choices are kept apart from each other and from the key; each is plain
        /// text, and nothing in this class limits it to a set of values, so any string assigned is
        /// stored and returned unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AiAskChoice
        {
            get
            {
                return ((string)(this["AiAskChoice"]));
            }
            set
            {
                this["AiAskChoice"] = value;
            }
        }

        /// <summary>
        /// A setting of its own, so changing the model choice leaves the ask and show choices as
        /// they were, and the reverse.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AiModelChoice
        {
            get
            {
                return ((string)(this["AiModelChoice"]));
            }
            set
            {
                this["AiModelChoice"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AiShowChoice
        {
            get
            {
                return ((string)(this["AiShowChoice"]));
            }
            set
            {
                this["AiShowChoice"] = value;
            }
        }

        /// <summary>
        /// Stored as text, not as an enum: the default Dark is returned until another string is
        /// assigned, and any string is accepted and saved, including one that no theme matches.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Dark")]
        public string AppTheme
        {
            get
            {
                return ((string)(this["AppTheme"]));
            }
            set
            {
                this["AppTheme"] = value;
            }
        }

        /// <summary>
        /// Cast to int on read, so the stored object must be a boxed int; the typed setter only
        /// takes int, which keeps that true for writes made through this property. A value of
        /// another type stored under this name through the indexer would make the getter throw
        /// InvalidCastException when unboxing.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int AxisControllerFilterMs
        {
            get
            {
                // With nothing saved, the base class has already turned the default text 10 into
                // an int, so this unboxing matches.
                return ((int)(this["AxisControllerFilterMs"]));
            }
            set
            {
                this["AxisControllerFilterMs"] = value;
            }
        }

        /// <summary>
        /// The three ChartCreate heights are separate ints, defaulting to 2 for position and 1 each
        /// for speed and torque; nothing relates them here, so a reader that uses them together
        /// gets whatever mix was last saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int ChartCreatePositionHeight
        {
            get
            {
                return ((int)(this["ChartCreatePositionHeight"]));
            }
            set
            {
                this["ChartCreatePositionHeight"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int ChartCreateSpeedHeight
        {
            get
            {
                return ((int)(this["ChartCreateSpeedHeight"]));
            }
            set
            {
                this["ChartCreateSpeedHeight"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int ChartCreateTorqueHeight
        {
            get
            {
                return ((int)(this["ChartCreateTorqueHeight"]));
            }
            set
            {
                this["ChartCreateTorqueHeight"] = value;
            }
        }

        /// <summary>
        /// Read with ChartMinPosition as a pair: with the defaults the span is 180 - (-180) = 360.
        /// Each end is stored by its own setter without comparing it to the other, so this class
        /// does not keep the maximum above the minimum.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("180")]
        public double ChartMaxPosition
        {
            get
            {
                return ((double)(this["ChartMaxPosition"]));
            }
            set
            {
                this["ChartMaxPosition"] = value;
            }
        }

        /// <summary>
        /// With ChartMinSpeed the default span is 100 - (-100) = 200, centred on zero.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double ChartMaxSpeed
        {
            get
            {
                return ((double)(this["ChartMaxSpeed"]));
            }
            set
            {
                this["ChartMaxSpeed"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double ChartMaxTorque
        {
            get
            {
                return ((double)(this["ChartMaxTorque"]));
            }
            set
            {
                this["ChartMaxTorque"] = value;
            }
        }

        /// <summary>
        /// The lower end for ChartMaxPosition; the default text -180 is converted to a double with
        /// its minus sign kept, giving -180.0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-180")]
        public double ChartMinPosition
        {
            get
            {
                return ((double)(this["ChartMinPosition"]));
            }
            set
            {
                this["ChartMinPosition"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-100")]
        public double ChartMinSpeed
        {
            get
            {
                return ((double)(this["ChartMinSpeed"]));
            }
            set
            {
                this["ChartMinSpeed"] = value;
            }
        }

        /// <summary>
        /// The torque range defaults to -100 to 100, the same as speed, but is stored apart, so
        /// changing one range leaves the other as it was.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-100")]
        public double ChartMinTorque
        {
            get
            {
                return ((double)(this["ChartMinTorque"]));
            }
            set
            {
                this["ChartMinTorque"] = value;
            }
        }

        /// <summary>
        /// Text with the default Path; any other string is stored as given, since the setter
        /// compares it with nothing.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Path")]
        public string ChartPaneShows
        {
            get
            {
                return ((string)(this["ChartPaneShows"]));
            }
            set
            {
                this["ChartPaneShows"] = value;
            }
        }

        /// <summary>
        /// Stored apart from the ranges above: turning it on or off does not change any saved
        /// minimum or maximum.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ChartSameScale
        {
            get
            {
                return ((bool)(this["ChartSameScale"]));
            }
            set
            {
                this["ChartSameScale"] = value;
            }
        }

        /// <summary>
        /// Both show flags default to true; each is a separate bool, so clearing one leaves the
        /// other as it is.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartShowPosition
        {
            get
            {
                return ((bool)(this["ChartShowPosition"]));
            }
            set
            {
                this["ChartShowPosition"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ChartShowSpeed
        {
            get
            {
                return ((bool)(this["ChartShowSpeed"]));
            }
            set
            {
                this["ChartShowSpeed"] = value;
            }
        }

        /// <summary>
        /// A double, so fractional values such as 7.5 survive a save and reload; the default text
        /// 30 converts to 30.0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public double ChartTime
        {
            get
            {
                return ((double)(this["ChartTime"]));
            }
            set
            {
                this["ChartTime"] = value;
            }
        }

        /// <summary>
        /// One string holds the folds of all the cards together; each write replaces the whole
        /// string, so a change to one card has to be written back as the full value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CollapsedCards
        {
            get
            {
                return ((string)(this["CollapsedCards"]));
            }
            set
            {
                this["CollapsedCards"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ConnectionsPinned
        {
            get
            {
                return ((bool)(this["ConnectionsPinned"]));
            }
            set
            {
                this["ConnectionsPinned"] = value;
            }
        }

        /// <summary>
        /// With the defaults the frequency starts at 100 and its floor, MinFrequency, is 1; the two
        /// are saved on their own, and nothing here keeps the default at or above the floor.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double DefaultFrequency
        {
            get
            {
                return ((double)(this["DefaultFrequency"]));
            }
            set
            {
                this["DefaultFrequency"] = value;
            }
        }

        /// <summary>
        /// With the defaults the interval sits between its own bounds, 5 ≤ 10 ≤ 100
        /// (MinimumInterval, this value, MaxInterval); each is saved on its own, so that order
        /// holds only as long as callers keep it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public double DefaultInterval
        {
            get
            {
                return ((double)(this["DefaultInterval"]));
            }
            set
            {
                this["DefaultInterval"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ImportAdvanced
        {
            get
            {
                return ((bool)(this["ImportAdvanced"]));
            }
            set
            {
                this["ImportAdvanced"] = value;
            }
        }

        /// <summary>
        /// A string rather than a char, so it can hold more than one character; the default is a
        /// single comma.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(",")]
        public string ImportDelimiter
        {
            get
            {
                return ((string)(this["ImportDelimiter"]));
            }
            set
            {
                this["ImportDelimiter"] = value;
            }
        }

        /// <summary>
        /// Folders are stored as plain text; the path is not checked to exist, either when it is
        /// set or when it is read back.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ImportFolder
        {
            get
            {
                return ((string)(this["ImportFolder"]));
            }
            set
            {
                this["ImportFolder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ImportPreviewPath
        {
            get
            {
                return ((bool)(this["ImportPreviewPath"]));
            }
            set
            {
                this["ImportPreviewPath"] = value;
            }
        }

        /// <summary>
        /// Text with the default Seconds; a different string is stored as given, since the setter
        /// does not check it against any list.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Seconds")]
        public string ImportTimeUnits
        {
            get
            {
                return ((string)(this["ImportTimeUnits"]));
            }
            set
            {
                this["ImportTimeUnits"] = value;
            }
        }

        /// <summary>
        /// The four LiveBlock edges are separate doubles, saved and read one by one, so fractional
        /// positions survive a reload; the defaults are -1 for Bottom and Left and 16 for Right and
        /// Top.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double LiveBlockBottom
        {
            get
            {
                return ((double)(this["LiveBlockBottom"]));
            }
            set
            {
                this["LiveBlockBottom"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public double LiveBlockLeft
        {
            get
            {
                return ((double)(this["LiveBlockLeft"]));
            }
            set
            {
                this["LiveBlockLeft"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16")]
        public double LiveBlockRight
        {
            get
            {
                return ((double)(this["LiveBlockRight"]));
            }
            set
            {
                this["LiveBlockRight"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16")]
        public double LiveBlockTop
        {
            get
            {
                return ((double)(this["LiveBlockTop"]));
            }
            set
            {
                this["LiveBlockTop"] = value;
            }
        }

        /// <summary>
        /// An int, so a value with a fraction has to be rounded or cut by the caller before it
        /// reaches this setter.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("25")]
        public int LiveMoveSpeed
        {
            get
            {
                return ((int)(this["LiveMoveSpeed"]));
            }
            set
            {
                this["LiveMoveSpeed"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double MaxInterval
        {
            get
            {
                return ((double)(this["MaxInterval"]));
            }
            set
            {
                this["MaxInterval"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public double MinFrequency
        {
            get
            {
                return ((double)(this["MinFrequency"]));
            }
            set
            {
                this["MinFrequency"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public double MinimumInterval
        {
            get
            {
                return ((double)(this["MinimumInterval"]));
            }
            set
            {
                this["MinimumInterval"] = value;
            }
        }

        /// <summary>
        /// Defaults to false, so the getter returns false until a user sets it and the value is
        /// saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ModelAiSendFiles
        {
            get
            {
                return ((bool)(this["ModelAiSendFiles"]));
            }
            set
            {
                this["ModelAiSendFiles"] = value;
            }
        }

        /// <summary>
        /// This colour is a string, unlike the Color-typed settings further down, so the settings
        /// system stores its text without any colour conversion; the bool ModelBackgroundCustom,
        /// defaulting to false, is a separate setting beside it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ModelBackgroundColour
        {
            get
            {
                return ((string)(this["ModelBackgroundColour"]));
            }
            set
            {
                this["ModelBackgroundColour"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ModelBackgroundCustom
        {
            get
            {
                return ((bool)(this["ModelBackgroundCustom"]));
            }
            set
            {
                this["ModelBackgroundCustom"] = value;
            }
        }

        /// <summary>
        /// The fold flags for the model card, panels and tree are separate bools, all false by
        /// default, so each can be folded without touching the others.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ModelCardFolded
        {
            get
            {
                return ((bool)(this["ModelCardFolded"]));
            }
            set
            {
                this["ModelCardFolded"] = value;
            }
        }

        /// <summary>
        /// Both model widths default to 0, and this class stores 0 like any other value, passing it
        /// back unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double ModelCardWidth
        {
            get
            {
                return ((double)(this["ModelCardWidth"]));
            }
            set
            {
                this["ModelCardWidth"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ModelFolder
        {
            get
            {
                return ((string)(this["ModelFolder"]));
            }
            set
            {
                this["ModelFolder"] = value;
            }
        }

        /// <summary>
        /// Defaults to true, so the getter returns true for a user who has never saved a value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ModelOwnColours
        {
            get
            {
                return ((bool)(this["ModelOwnColours"]));
            }
            set
            {
                this["ModelOwnColours"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ModelPanelsFolded
        {
            get
            {
                return ((bool)(this["ModelPanelsFolded"]));
            }
            set
            {
                this["ModelPanelsFolded"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ModelPlanesShown
        {
            get
            {
                return ((bool)(this["ModelPlanesShown"]));
            }
            set
            {
                this["ModelPlanesShown"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ModelTreeFolded
        {
            get
            {
                return ((bool)(this["ModelTreeFolded"]));
            }
            set
            {
                this["ModelTreeFolded"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double ModelTreeWidth
        {
            get
            {
                return ((double)(this["ModelTreeWidth"]));
            }
            set
            {
                this["ModelTreeWidth"] = value;
            }
        }

        /// <summary>
        /// The model window has its own height, left, top, width and maximized values, apart from
        /// the main window's set at the end of the class, so saving one window's place does not
        /// move the other; the four numbers default to 0 and the flag to false.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double ModelWindowHeight
        {
            get
            {
                return ((double)(this["ModelWindowHeight"]));
            }
            set
            {
                this["ModelWindowHeight"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double ModelWindowLeft
        {
            get
            {
                return ((double)(this["ModelWindowLeft"]));
            }
            set
            {
                this["ModelWindowLeft"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ModelWindowMaximized
        {
            get
            {
                return ((bool)(this["ModelWindowMaximized"]));
            }
            set
            {
                this["ModelWindowMaximized"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double ModelWindowTop
        {
            get
            {
                return ((double)(this["ModelWindowTop"]));
            }
            set
            {
                this["ModelWindowTop"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double ModelWindowWidth
        {
            get
            {
                return ((double)(this["ModelWindowWidth"]));
            }
            set
            {
                this["ModelWindowWidth"] = value;
            }
        }

        /// <summary>
        /// The motor tab's two widths are stored apart; both default to 0, and setting one never
        /// touches the other.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double MotorTabCardsWidth
        {
            get
            {
                return ((double)(this["MotorTabCardsWidth"]));
            }
            set
            {
                this["MotorTabCardsWidth"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double MotorTabTerminalWidth
        {
            get
            {
                return ((double)(this["MotorTabTerminalWidth"]));
            }
            set
            {
                this["MotorTabTerminalWidth"] = value;
            }
        }

        /// <summary>
        /// Typed as System.Drawing.Color: the default text Red is turned into the named colour by
        /// the Color type converter, and an assigned colour is saved as that converter's text for
        /// it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Red")]
        public global::System.Drawing.Color OverThreshold
        {
            get
            {
                return ((global::System.Drawing.Color)(this["OverThreshold"]));
            }
            set
            {
                this["OverThreshold"] = value;
            }
        }

        /// <summary>
        /// Text with the default Time; as with the other string choices, any assigned string is
        /// kept as given.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Time")]
        public string PathLayout
        {
            get
            {
                return ((string)(this["PathLayout"]));
            }
            set
            {
                this["PathLayout"] = value;
            }
        }

        /// <summary>
        /// Start and end marks default to true and time marks to false; these three flags and the
        /// mark interval below are independent values.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PathShowEnd
        {
            get
            {
                return ((bool)(this["PathShowEnd"]));
            }
            set
            {
                this["PathShowEnd"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool PathShowStart
        {
            get
            {
                return ((bool)(this["PathShowStart"]));
            }
            set
            {
                this["PathShowStart"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PathShowTimeMarks
        {
            get
            {
                return ((bool)(this["PathShowTimeMarks"]));
            }
            set
            {
                this["PathShowTimeMarks"] = value;
            }
        }

        /// <summary>
        /// The default text 0.6 is converted with the invariant culture, so it reads as six tenths
        /// even where the user's locale writes decimals with a comma. Nothing here keeps the ratio
        /// between 0 and 1.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.6")]
        public double PathSplitRatio
        {
            get
            {
                return ((double)(this["PathSplitRatio"]));
            }
            set
            {
                this["PathSplitRatio"] = value;
            }
        }

        /// <summary>
        /// A second ratio with its own default of 0.5; writing PathSplitRatio leaves this one
        /// unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.5")]
        public double PathStackedSplitRatio
        {
            get
            {
                return ((double)(this["PathStackedSplitRatio"]));
            }
            set
            {
                this["PathStackedSplitRatio"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PathSwapped
        {
            get
            {
                return ((bool)(this["PathSwapped"]));
            }
            set
            {
                this["PathSwapped"] = value;
            }
        }

        /// <summary>
        /// The default text 1 gives 1.0; nothing here turns away 0 or a negative value, so whatever
        /// was saved is returned.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public double PathTimeMarkInterval
        {
            get
            {
                return ((double)(this["PathTimeMarkInterval"]));
            }
            set
            {
                this["PathTimeMarkInterval"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PointEditorAi
        {
            get
            {
                return ((bool)(this["PointEditorAi"]));
            }
            set
            {
                this["PointEditorAi"] = value;
            }
        }

        /// <summary>
        /// The project folder is plain text like the other folders; RecentProjects below is a
        /// separate setting, so setting this folder does not add it to that list.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ProjectFolder
        {
            get
            {
                return ((string)(this["ProjectFolder"]));
            }
            set
            {
                this["ProjectFolder"] = value;
            }
        }

        /// <summary>
        /// The two push flags are independent bools, both false by default; setting PushAccepting
        /// does not change PushAcceptingRuns.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PushAccepting
        {
            get
            {
                return ((bool)(this["PushAccepting"]));
            }
            set
            {
                this["PushAccepting"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PushAcceptingRuns
        {
            get
            {
                return ((bool)(this["PushAcceptingRuns"]));
            }
            set
            {
                this["PushAcceptingRuns"] = value;
            }
        }

        /// <summary>
        /// Unlike every other property here, this one has no DefaultSettingValue, so for a user
        /// with nothing saved the getter returns null rather than an empty collection, and a caller
        /// has to assign a StringCollection before adding to it. StringCollection neither sorts nor
        /// removes duplicates, so order and repeats stay as the caller leaves them.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection RecentProjects
        {
            get
            {
                // Casting null to a reference type succeeds, so this returns null instead of
                // throwing when no list has been stored.
                return ((global::System.Collections.Specialized.StringCollection)(this["RecentProjects"]));
            }
            set
            {
                this["RecentProjects"] = value;
            }
        }

        /// <summary>
        /// Both tick frequencies are ints defaulting to 10; each is saved under its own name, so
        /// the edit value and the record value can differ.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int RecordEditTickFrequency
        {
            get
            {
                return ((int)(this["RecordEditTickFrequency"]));
            }
            set
            {
                this["RecordEditTickFrequency"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int RecordTickFrequency
        {
            get
            {
                return ((int)(this["RecordTickFrequency"]));
            }
            set
            {
                this["RecordTickFrequency"] = value;
            }
        }

        /// <summary>
        /// Like OverThreshold, the default names White and, below, Yellow are turned into colours
        /// by the Color type converter; an assigned colour is saved as the converter's text for it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("White")]
        public global::System.Drawing.Color RecordedGraphPoints
        {
            get
            {
                return ((global::System.Drawing.Color)(this["RecordedGraphPoints"]));
            }
            set
            {
                this["RecordedGraphPoints"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Yellow")]
        public global::System.Drawing.Color RecordedGraphPointsSelected
        {
            get
            {
                return ((global::System.Drawing.Color)(this["RecordedGraphPointsSelected"]));
            }
            set
            {
                this["RecordedGraphPointsSelected"] = value;
            }
        }

        /// <summary>
        /// The third colour setting, with the default name OrangeRed, stored apart from
        /// OverThreshold, so the two can be set to different colours.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("OrangeRed")]
        public global::System.Drawing.Color ThresholdLine
        {
            get
            {
                return ((global::System.Drawing.Color)(this["ThresholdLine"]));
            }
            set
            {
                this["ThresholdLine"] = value;
            }
        }

        /// <summary>
        /// Defaults to true, so the getter returns true for a user who has never saved a value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpdateCheckAtStart
        {
            get
            {
                return ((bool)(this["UpdateCheckAtStart"]));
            }
            set
            {
                this["UpdateCheckAtStart"] = value;
            }
        }

        /// <summary>
        /// The main window's place and size, as four doubles that default to 0, plus a maximized
        /// flag; each is saved under its own name, and none is checked against the screen here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double WindowHeight
        {
            get
            {
                return ((double)(this["WindowHeight"]));
            }
            set
            {
                this["WindowHeight"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double WindowLeft
        {
            get
            {
                return ((double)(this["WindowLeft"]));
            }
            set
            {
                this["WindowLeft"] = value;
            }
        }

        /// <summary>
        /// Kept apart from the four numbers; setting it does not clear or change them.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool WindowMaximized
        {
            get
            {
                return ((bool)(this["WindowMaximized"]));
            }
            set
            {
                this["WindowMaximized"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double WindowTop
        {
            get
            {
                return ((double)(this["WindowTop"]));
            }
            set
            {
                this["WindowTop"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double WindowWidth
        {
            get
            {
                return ((double)(this["WindowWidth"]));
            }
            set
            {
                this["WindowWidth"] = value;
            }
        }
    }
}
