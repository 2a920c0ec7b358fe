namespace SRSErrorCodeGenerator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Generates the auto-generated monitoring classes.
    /// </summary>
    public class MonitoringProcessor
    {
        /// <summary>
        /// The ANSII code for a percent symbol as to not break our format strings that use this as a delimeter.
        /// </summary>
        private const string AnsiiMarkerForPercent = "&#37;";

        /// <summary>
        /// Regular expression for a parameter starting with % and ending with ;.
        /// </summary>
        /// <remarks>
        /// Making this RegexOptoins to RegexOptions.Compiled for performance improvement.
        /// Ref: https://msdn.microsoft.com/en-us/library/8zbdft83(v=vs.110).aspx
        /// </remarks>
        private static readonly Regex ParameterRegex = new Regex(@"%[^%]*?;", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// Mapping of Monitoring Component to a set of Monitoring events.
        /// </summary>
        private readonly Dictionary<MonitoringComponentType, List<MonitoringEventType>> componentToMonitoringMap =
            new Dictionary<MonitoringComponentType, List<MonitoringEventType>>();

        /// <summary>
        /// Get the constructor argument list (with types) from a specific string.
        /// </summary>
        /// <param name="mEvent">The event definition.</param>
        /// <param name="eventStringType">The type of string from the event to process.</param>
        /// <param name="keys">Reference to the hash set of the keys already generated.</param>
        /// <returns>Constructor argument list (with types).</returns>
        private static string GetConstructorArgumentList(MonitoringEventType mEvent, EventStringType eventStringType, ref HashSet<string> keys)
        {
            StringBuilder sb = new StringBuilder();

            string eventString = GetEventStringFromType(mEvent, eventStringType);

            // Generate keys from matching parameters for the event title and write to a file.
            foreach (Match kv in ParameterRegex.Matches(eventString))
            {
                // Strip the leading '%' and trailing ';' from the match, e.g. "%VmName;" becomes
                // the key "VmName".
                var key = kv.Value.Substring(1, kv.Length - 2);

                // HashSet.Add returns false for a key already seen, so a placeholder repeated
                // across strings or events yields only one constructor argument.
                if (keys.Add(key))
                {
                    sb.AppendFormat("string {0}, ", key);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the appropriate event string from its enumeration type.
        /// </summary>
        /// <param name="mEvent">The event.</param>
        /// <param name="eventStringType">Type of the event.</param>
        /// <returns>String from the event.</returns>
        private static string GetEventStringFromType(MonitoringEventType mEvent, EventStringType eventStringType)
        {
            // Title is the fallback for any string type not listed below; it is the only case that
            // can return null, since the others map null to an empty string.
            string eventString = mEvent.Title;
            switch (eventStringType)
            {
                case EventStringType.AeoGenericSubject:
                    eventString = mEvent.AeoGenericSubject ?? string.Empty;
                    break;
                case EventStringType.EventTitle:
                    eventString = mEvent.Title;
                    break;
                case EventStringType.EmailSubject:
                    eventString = mEvent.EmailSubject ?? string.Empty;
                    break;
                case EventStringType.EmailTitle:
                    eventString = mEvent.EmailTitle ?? string.Empty;
                    break;
                case EventStringType.EmailBodyKeyValues:
                    eventString = mEvent.EmailBodyKeyValues ?? string.Empty;
                    break;
                default:
                    break;
            }

            return eventString;
        }

        /// <summary>
        /// Add public constant string based on a specific event string type.
        /// </summary>
        /// <param name="mEvent">The specific event.</param>
        /// <param name="eventStringType">Type of event string to parse.</param>
        /// <param name="keys">Reference to the hash set of the keys already generated.</param>
        /// <param name="sw">The stream writer to write the results to.</param>
        private static void AddPublicConstStringMembers(MonitoringEventType mEvent, EventStringType eventStringType, ref HashSet<string> keys, TextWriter sw)
        {
            // Keys come from the same regex as GetConstructorArgumentList, so the placeholder
            // constants and the placeholder map use identical names.
            var str = GetEventStringFromType(mEvent, eventStringType);

            // Generate keys from matching parameters for the event title and write to a file.
            foreach (Match kv in ParameterRegex.Matches(str))
            {
                // The key is written both as the identifier and as its value, so it must be a
                // valid C# identifier or the generated file will not compile.
                var key = kv.Value.Substring(1, kv.Length - 2);
                // The key set is shared across all events, so each placeholder constant is emitted
                // once even when several events use it.
                if (keys.Add(key))
                {
                    sw.WriteLine("        public const string " + key + " = \"" + key + "\";");
                }
            }
        }

        /// <summary>
        /// Add various strings to the resources file.
        /// </summary>
        /// <param name="mEvent">The monitoring event.</param>
        /// <param name="resxWriter">The resource writer.</param>
        private static void AddResource(MonitoringEventType mEvent, IResourceWriter resxWriter)
        {
            // Resource names are the event code plus a fixed suffix; blank strings are skipped, so
            // a resource exists only for strings that have content.
            if (!string.IsNullOrWhiteSpace(mEvent.Title))
            {
                resxWriter.AddResource(
                    mEvent.Code + "_EventName",
                    mEvent.Title);
            }

            if (!string.IsNullOrWhiteSpace(mEvent.EmailTitle))
            {
                resxWriter.AddResource(
                    mEvent.Code + "_EmailTitle",
                    mEvent.EmailTitle);
            }

            if (!string.IsNullOrWhiteSpace(mEvent.EmailSubject))
            {
                resxWriter.AddResource(
                    mEvent.Code + "_EmailSubject",
                    mEvent.EmailSubject);
            }

            if (!string.IsNullOrWhiteSpace(mEvent.AeoGenericSubject))
            {
                resxWriter.AddResource(
                    mEvent.Code + "_AeoGenericSubject",
                    mEvent.AeoGenericSubject);
            }

            if (!string.IsNullOrWhiteSpace(mEvent.EmailBodyKeyValues))
            {
                resxWriter.AddResource(
                    mEvent.Code + "_EmailBodyKeyValues",
                    mEvent.EmailBodyKeyValues);
            }
        }

        /// <summary>
        /// Types of events.
        /// </summary>
        private enum EventType
        {
            /// <summary>
            /// VM heath alert.
            /// </summary>
            VmHealth,

            /// <summary>
            /// Server health alert.
            /// </summary>
            ServerHealth,

            /// <summary>
            /// Agent health alert.
            /// </summary>
            AgentHealth,

            /// <summary>
            /// Job status.
            /// </summary>
            JobStatus
        }

        /// <summary>
        /// Types of strings from an event.
        /// </summary>
        private enum EventStringType
        {
            /// <summary>
            /// AEO generic subject.
            /// </summary>
            AeoGenericSubject,

            /// <summary>
            /// Event title.
            /// </summary>
            EventTitle,

            /// <summary>
            /// Email subject.
            /// </summary>
            EmailSubject,

            /// <summary>
            /// Email title.
            /// </summary>
            EmailTitle,

            /// <summary>
            /// Email body key-values.
            /// </summary>
            EmailBodyKeyValues
        }

        /// <summary>
        /// Parse the list of all available xmls in the input path location into a list.
        /// </summary>
        /// <param name="component">File where the function can be found.</param>
        /// <param name="xsdPath">Xsd path.</param>
        /// <param name="xsdNamespace">Xsd namespace.</param>
        public void ParseXml(MonitoringComponentType component, string xsdPath, string xsdNamespace)
        {
            var settings = new XmlReaderSettings();
            // Environment variables in the schema path are expanded, so the path can point into
            // the build environment.
            settings.Schemas.Add(xsdNamespace, Environment.ExpandEnvironmentVariables(xsdPath));
            settings.ValidationType = ValidationType.Schema;
            // DTDs are prohibited and no resolver is set, so input files cannot pull in external
            // entities or documents.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;

            var xmlInMonitoringFolder = new List<string>();
            // Every *.xml in each pickup folder is read, top level only; an empty folder
            // contributes no events.
            component.XmlFolderPickupLocation.ToList().ForEach(
                dir => xmlInMonitoringFolder.AddRange(Directory.GetFiles(dir, "*.xml")));

            var monitoringEventsList = new List<MonitoringEventType>();
            foreach (var xmlFile in xmlInMonitoringFolder)
            {
                try
                {
                    using (var reader = XmlReader.Create(xmlFile, settings))
                    {
                        var serializer = new XmlSerializer(typeof(MonitoringType));
                        MonitoringType monitoringDefinition = (MonitoringType)serializer.Deserialize(reader);
                        // A file with no MonitoringEvent elements may deserialize to a null array,
                        // which AddRange would reject.
                        monitoringEventsList.AddRange(monitoringDefinition.MonitoringEvent);
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Parsing error for file: " + xmlFile + ". Message: " + exception.Message);
                    // The file name is logged and then rethrown, so one invalid file stops the
                    // whole run instead of yielding partial output.
                    throw;
                }
            }

            // sort the events by code.
            monitoringEventsList = monitoringEventsList.OrderBy(e => e.Code).ToList();

            // Replaces any earlier list for this component; all the Generate methods read this map
            // and throw KeyNotFoundException if ParseXml was not called first.
            this.componentToMonitoringMap[component] = monitoringEventsList;
        }

        /// <summary>
        /// Generate the monitoring events as a xml.
        /// </summary>
        /// <param name="component">The component.</param>
        public void GenerateEventsXml(MonitoringComponentType component)
        {
            var monitoringEvents = this.componentToMonitoringMap[component];

            // Generate the file content
            var myType = new MonitoringType()
            {
                MonitoringEvent = monitoringEvents.ToArray()
            };

            // Create the file.
            var generatedFilename = component.AutoGeneratedOutputLocation + @"\MonitoringEvents.xml";
            // Codes are compared as strings, so the order is ordinal-by-culture, not numeric: "10"
            // sorts before "9".
            var xmlWriterSettings = new XmlWriterSettings { Indent = true };
            using (var file = XmlWriter.Create(generatedFilename, xmlWriterSettings))
            {
                // Serialization takes care of writing it in the pretty format.
                file.WriteStartDocument();
                // The warning comment is written before serialization so it sits above the root
                // element.
                file.WriteComment("This is an auto-generated file. Any changes made here are lost. Please update the XML files in the MonitoringEvents sub-folder.");
                var serializer = new XmlSerializer(typeof(MonitoringType));
                serializer.Serialize(file, myType);
                file.WriteEndDocument();
                file.Flush();
            }
        }

        /// <summary>
        /// Generates resx file based on component.
        /// </summary>
        /// <param name="component">File where the function can be found.</param>
        public void GenerateResxFile(MonitoringComponentType component)
        {
            var resxFile = component.AutoGeneratedOutputLocation + @"\" + component.ResxFileName;
            using (ResXResourceWriter resxWriter = new ResXResourceWriter(resxFile))
            {
                // Resources are added in code order, since the list was sorted in ParseXml.
                this.componentToMonitoringMap[component].ForEach(
                    error => { AddResource(error, resxWriter); });
            }
        }

        /// <summary>
        /// Generates class based monitoring string placeholder classes and maps.
        /// </summary>
        /// <param name="component">File where the function can be found.</param>
        public void GenerateClassesAndMaps(MonitoringComponentType component)
        {
            using (StreamWriter sw = File.CreateText(component.AutoGeneratedOutputLocation + @"\" + component.FileName))
            {
                SRSCodeGeneratorFormatters.MonitoringCopyright.ForEach(sw.WriteLine);
                var monitoringNamespaceStart = SRSCodeGeneratorFormatters.MonitoringNamespaceStart.ToList();
                // The first line of a copy of the shared formatter list takes the namespace, so the
                // shared list stays unformatted for the next component.
                monitoringNamespaceStart[0] = string.Format(monitoringNamespaceStart[0], component.Namespace);
                monitoringNamespaceStart.ForEach(sw.WriteLine);

                // Order matters: each method writes a block of the same generated file, and the
                // namespace start and end must wrap them all.
                this.GeneratePlaceholderClass(component, sw);
                this.GenerateEventTypeEnum(component, sw);
                this.GenerateTypeMap(component, sw);
                this.GeneratePlaceholderMap(component, sw);
                this.GenerateSeverityMap(component, sw);
                this.GenerateIsSilentMap(component, sw);
                this.GenerateSendEmailMap(component, sw);
                this.GenerateSrsErrorCodeMap(component, sw);

                SRSCodeGeneratorFormatters.MonitoringNameSpaceEnd.ForEach(sw.WriteLine);
            }
        }

        /// <summary>
        /// Generates the placeholder class.
        /// </summary>
        /// <param name="component">Component information.</param>
        /// <param name="sw">The writer to write to the placeholder class.</param>
        private void GeneratePlaceholderClass(MonitoringComponentType component, TextWriter sw)
        {
            // Keep track of keys processed till now to avoid duplicacy.
            HashSet<string> keys = new HashSet<string>();

            // Get the list of monitoring events
            var events = this.componentToMonitoringMap[component];

            // A single key set spans every event and every string type, so the placeholder class
            // has no duplicate const members.
            SRSCodeGeneratorFormatters.MonitoringEventPlaceHolderStart.ForEach(sw.WriteLine);
            foreach (var mEvent in events)
            {
                StringBuilder sb = new StringBuilder();

                // Replace '%%' by an ansi string to prevent things from breaking.
                sb.Append(mEvent.Title);
                // The result of this replacement is never read; the constants below are built from
                // the raw strings.
                sb.Replace("%%", MonitoringProcessor.AnsiiMarkerForPercent);

                // Traverse and add all the EventStringType.
                var stringTypes = Enum.GetValues(typeof(EventStringType));
                foreach (EventStringType eventStringType in stringTypes)
                {
                    AddPublicConstStringMembers(mEvent, eventStringType, ref keys, sw);
                }
            }

            SRSCodeGeneratorFormatters.MonitoringEventPlaceHolderEnd.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates the event type enum.
        /// </summary>
        /// <param name="component">Component information.</param>
        /// <param name="sw">The writer to write to the event type enum.</param>
        private void GenerateEventTypeEnum(MonitoringComponentType component, TextWriter sw)
        {
            var monitoringEventTypeEnumStart = SRSCodeGeneratorFormatters.MonitoringEventTypeEnumStart.ToList();
            // Index 1 of this formatter carries the {0} for the type class name.
            monitoringEventTypeEnumStart[1] = string.Format(monitoringEventTypeEnumStart[1], component.TypeClassName);
            monitoringEventTypeEnumStart.ForEach(sw.WriteLine);

            // The generated enum mirrors the private EventType enum here, so names accepted by
            // GenerateTypeMap always exist in the output.
            foreach (var item in Enum.GetValues(typeof(EventType)))
            {
                sw.WriteLine(string.Format("            {0},", item));
            }

            SRSCodeGeneratorFormatters.MonitoringEventTypeEnumEnd.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates the placeholder maps.
        /// </summary>
        /// <param name="component">Component information.</param>
        /// <param name="sw">The writer to write to the map.</param>
        private void GeneratePlaceholderMap(MonitoringComponentType component, TextWriter sw)
        {
            // Get the list of monitoring events
            var events = this.componentToMonitoringMap[component];

            var eventCodeToPlaceholdersStart = SRSCodeGeneratorFormatters.EventCodeToPlaceholdersStart.ToList();
            eventCodeToPlaceholdersStart[1] = string.Format(eventCodeToPlaceholdersStart[1], component.TypeClassName);
            eventCodeToPlaceholdersStart.ForEach(sw.WriteLine);

            foreach (var mEvent in events)
            {
                // A fresh set per event, so each map entry lists only that event's placeholders,
                // deduplicated across its five strings.
                HashSet<string> keys = new HashSet<string>();
                keys.Clear();

                StringBuilder sb = new StringBuilder();

                // Replace '%%' by an ansi string to prevent things from breaking.
                sb.Append(mEvent.Title);
                sb.Replace("%%", MonitoringProcessor.AnsiiMarkerForPercent);

                // Loop through all the event names and get_title, email subject, email body and title, email body kevVal pair and aeo_subject.
                var stringTypes = Enum.GetValues(typeof(EventStringType));
                string ctorArgs = string.Empty;

                // Strings are visited in EventStringType order (AeoGenericSubject, EventTitle,
                // EmailSubject, EmailTitle, EmailBodyKeyValues), which fixes the order of
                // placeholders in the list.
                foreach (EventStringType eventStringType in stringTypes)
                {
                    ctorArgs += GetConstructorArgumentList(mEvent, eventStringType, ref keys);
                }

                // Trims the trailing ", " left by the last argument; ctorArgs serves only as an
                // emptiness test, the list itself comes from keys.
                ctorArgs = ctorArgs.Trim(new char[] { ',', ' ' });

                // An event without placeholders still gets an entry with an empty list, so every
                // code appears in the map.
                if (!string.IsNullOrEmpty(ctorArgs))
                {
                    sw.WriteLine("                {");
                    sw.WriteLine("                    \"" + mEvent.Code + "\",");
                    sw.WriteLine("                    new List<string>()");
                    sw.WriteLine("                    {");

                    foreach (var item in keys)
                    {
                        sw.WriteLine("                        MonitoringEventPlaceholders." + item + ",");
                    }

                    sw.WriteLine("                    }");
                    sw.WriteLine("                },");
                }
                else
                {
                    sw.WriteLine("                {");
                    sw.WriteLine("                    \"" + mEvent.Code + "\",");
                    sw.WriteLine("                    new List<string>()");
                    sw.WriteLine("                },");
                }
            }

            SRSCodeGeneratorFormatters.EventCodeMapEnd.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates the error severity maps.
        /// </summary>
        /// <param name="component">Component information.</param>
        /// <param name="sw">The writer to write to the map.</param>
        private void GenerateSeverityMap(MonitoringComponentType component, TextWriter sw)
        {
            // Get the list of monitoring events
            var events = this.componentToMonitoringMap[component];

            var eventCodeToSeverityStart = SRSCodeGeneratorFormatters.EventCodeToSeverityStart.ToList();
            eventCodeToSeverityStart[1] = string.Format(eventCodeToSeverityStart[1], component.TypeClassName);
            eventCodeToSeverityStart.ForEach(sw.WriteLine);

            foreach (var error in events)
            {
                // Severity is written as a quoted string, so the generated map has string values.
                sw.WriteLine(@"                {{ ""{0}"", ""{1}"" }},", error.Code, error.Severity);
            }

            SRSCodeGeneratorFormatters.EventCodeMapEnd.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates the IsSilent maps.
        /// </summary>
        /// <param name="component">Component information.</param>
        /// <param name="sw">The writer to write to the map.</param>
        private void GenerateIsSilentMap(MonitoringComponentType component, TextWriter sw)
        {
            var events = this.componentToMonitoringMap[component];

            var eventCodeToIsSilentStart = SRSCodeGeneratorFormatters.EventCodeToIsSilentStart.ToList();
            eventCodeToIsSilentStart[1] = string.Format(eventCodeToIsSilentStart[1], component.TypeClassName);
            eventCodeToIsSilentStart.ForEach(sw.WriteLine);

            foreach (var mEvent in events)
            {
                // default to false.
                string isSilentString = mEvent.IsSilentSpecified ? mEvent.IsSilent.ToString().ToLower() : "false";
                sw.WriteLine("                { \"" + mEvent.Code + "\", " + isSilentString + " },");
            }

            SRSCodeGeneratorFormatters.EventCodeMapEnd.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates the IsSendEmail maps.
        /// </summary>
        /// <param name="component">Component information.</param>
        /// <param name="sw">The writer to write to the map.</param>
        private void GenerateSendEmailMap(MonitoringComponentType component, TextWriter sw)
        {
            // Get the list of monitoring events
            var events = this.componentToMonitoringMap[component];

            var eventCodeToSendEmailStart = SRSCodeGeneratorFormatters.EventCodeToSendEmailStart.ToList();
            eventCodeToSendEmailStart[1] = string.Format(eventCodeToSendEmailStart[1], component.TypeClassName);
            eventCodeToSendEmailStart.ForEach(sw.WriteLine);

            foreach (var mEvent in events)
            {
                // bool.ToString gives "True"/"False"; lowercasing makes a valid C# literal.
                string sendEmailString = mEvent.SendEmail.ToString().ToLower();
                sw.WriteLine("                { \"" + mEvent.Code + "\", " + sendEmailString + " },");
            }

            SRSCodeGeneratorFormatters.EventCodeMapEnd.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates the SRS error code map.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="sw">The writer to write to the map.</param>
        private void GenerateSrsErrorCodeMap(MonitoringComponentType component, TextWriter sw)
        {
            // Get the list of monitoring events
            var events = this.componentToMonitoringMap[component];

            var eventCodeToSrsErrorCodeStart = SRSCodeGeneratorFormatters.EventCodeToSrsErrorCodeStart.ToList();
            eventCodeToSrsErrorCodeStart[1] = string.Format(eventCodeToSrsErrorCodeStart[1], component.TypeClassName);
            eventCodeToSrsErrorCodeStart.ForEach(sw.WriteLine);

            foreach (var error in events)
            {
                // Events with no SrsErrorCode are left out, so this map may have fewer entries
                // than there are events.
                bool included = error.SrsErrorCodeSpecified;
                if (included)
                {
                    sw.WriteLine(@"                {{ ""{0}"", {1} }},", error.Code, error.SrsErrorCode);
                }
            }

            SRSCodeGeneratorFormatters.EventCodeMapEnd.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates map from event codes to types.
        /// </summary>
        /// <param name="component">The component.</param>
        /// <param name="sw">The writer to write to the map.</param>
        private void GenerateTypeMap(MonitoringComponentType component, TextWriter sw)
        {
            // Get the list of monitoring events
            var events = this.componentToMonitoringMap[component];

            var eventCodeToTypeStart = SRSCodeGeneratorFormatters.EventCodeToTypeStart.ToList();
            eventCodeToTypeStart[1] = string.Format(eventCodeToTypeStart[1], component.TypeClassName);
            eventCodeToTypeStart.ForEach(sw.WriteLine);

            foreach (var error in events)
            {
                EventType type;
                // Only types defined in EventType are accepted; an unknown type aborts generation
                // with an exception instead of emitting code that would not compile.
                if (Enum.TryParse(error.Type, out type))
                {
                    sw.WriteLine("                    { \"" + error.Code + "\", EventType." + error.Type + " },");
                }
                else
                {
                    throw new ArgumentException("'" + error.Type + "' is not a recognized monitoring event type.");
                }
            }

            SRSCodeGeneratorFormatters.EventCodeMapEnd.ForEach(sw.WriteLine);
        }
    }
}
