using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;

namespace SRSErrorCodeGenerator
{
    public class ErrorProcessor
    {
        /// <summary>
        /// The lazy match never crosses a '%', so in "%%A;" the match is "%A;" and not "%%A;". A
        /// key is the text between a '%' and the next ';'.
        /// </summary>
        private static readonly Regex ParameterRegex = new Regex("%[^%]*?;", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private const string ANSIIMarkerForPercent = "&#37;";

        // Dictionary containing a mapping from components to error lists. For easier maintenance, 
        // all errors arranged by component.
        private Dictionary<ComponentType, List<ErrorType>> componentToErrorsMap
            = new Dictionary<ComponentType, List<ErrorType>>();

        // Dictionary containing a mapping from components to aggregated error lists. For easier 
        // maintenance, all aggregated errors arranged by component.
        private Dictionary<ComponentType, List<AggregatedErrorType>> componentToAggregatedErrorsMap
            = new Dictionary<ComponentType, List<AggregatedErrorType>>();

        /// <summary>
        /// This enum represents the type of error string being worked on.
        /// </summary>
        private enum ErrorStringType
        {
            Message,
            PossibleCauses,
            RecommendedAction,
        }

        /// <summary>
        /// Private function to add individual error resources to Resx file.
        /// </summary>
        /// <param name="error">The error object with error content for the error object. [IN]</param>
        private void AddResource(ErrorType error, ResXResourceWriter resxWriter)
        {
            // Strings that are empty or only whitespace are skipped, so no resource key exists for
            // them.
            if (!string.IsNullOrWhiteSpace(error.Message))
            {
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Message",
                        error.ErrorCode),
                    error.Message);
            }

            if (!string.IsNullOrWhiteSpace(error.PossibleCauses))
            {
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Causes",
                        error.ErrorCode),
                    error.PossibleCauses);
            }

            if (!string.IsNullOrWhiteSpace(error.RecommendedAction))
            {
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Action",
                        error.ErrorCode),
                    error.RecommendedAction);
            }

            if (!string.IsNullOrWhiteSpace(error.Summary))
            {
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Summary",
                        error.ErrorCode),
                    error.Summary);
            }
        }

        /// <summary>
        /// Private function to add individual aggregated error resources to Resx file.
        /// </summary>
        /// <param name="error">The error object with error content for the error object. [IN]</param>
        private void AddResource(AggregatedErrorType error, ResXResourceWriter resxWriter)
        {
            List<string> customAggregatedErrorMessageIdentifiers    = new List<string>();
            List<string> customAggregatedErrorCausesIdentifiers     = new List<string>();
            List<string> customAggregatedErrorActionIdentifiers     = new List<string>();
            List<string> customAggregatedErrorSummaryIdentifiers    = new List<string>();

            // A complete aggregated error combination will also have the individual errors that makes 
            // up the combination. These will be written out as individual errors. For example, 
            // SRS000517000312 is a combination of SRS000031 and SRS000517. SRS000031 and SRS000517 will 
            // be defined as individual errors. So, now we just need to define the different combinations.
            foreach (var customError in error.CustomErrors)
            {
                // Start the identifier string builder with the parent error code.
                StringBuilder sb = new StringBuilder(error.ParentErrorCode.ToString() + "_");

                // Split at comma and sort all the child error codes.
                string[] childrenArray = customError.ChildrenErrorCodes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // The codes are ordered by their numeric value, so "10,9" and "9,10" give the same
                // identifier "9_10". A code that is not an integer makes Convert.ToInt32 throw.
                Array.Sort(childrenArray, (a, b) => (Convert.ToInt32(a).CompareTo(Convert.ToInt32(b))));

                // The identifier has the form "<parent>_<child>_<child>". For the parent 31 with
                // the children 517,100 it is "31_100_517".
                sb.Append(string.Join("_", childrenArray));

                string customErrorIdentifier;

                // Custom strings are checked only for null or empty, so a string that is only
                // whitespace is still written.
                if (!string.IsNullOrEmpty(customError.Message))
                {
                    customErrorIdentifier = string.Format("Error_{0}_Custom_Aggregated_Message", sb);
                    resxWriter.AddResource(
                        customErrorIdentifier,
                        customError.Message);
                    customAggregatedErrorMessageIdentifiers.Add(customErrorIdentifier);
                }

                if (!string.IsNullOrEmpty(customError.PossibleCauses))
                {
                    customErrorIdentifier = string.Format("Error_{0}_Custom_Aggregated_Causes", sb);
                    resxWriter.AddResource(
                        customErrorIdentifier,
                        customError.PossibleCauses);
                    customAggregatedErrorCausesIdentifiers.Add(customErrorIdentifier);
                }

                if (!string.IsNullOrEmpty(customError.RecommendedAction))
                {
                    customErrorIdentifier = string.Format("Error_{0}_Custom_Aggregated_Action", sb);
                    resxWriter.AddResource(
                        customErrorIdentifier,
                        customError.RecommendedAction);
                    customAggregatedErrorActionIdentifiers.Add(customErrorIdentifier);
                }

                if (!string.IsNullOrEmpty(customError.Summary))
                {
                    customErrorIdentifier = string.Format("Error_{0}_Custom_Aggregated_Summary", sb);
                    resxWriter.AddResource(
                        customErrorIdentifier,
                        customError.Summary);
                    customAggregatedErrorSummaryIdentifiers.Add(customErrorIdentifier);
                }
            }

            // Now write out the list of all available error messages, causes, actions and summaries

            if (customAggregatedErrorMessageIdentifiers.Count > 0)
            {
                // The value is a comma-separated list of the identifiers written above. It is only
                // written when at least one custom combination defined that string.
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Defined_Custom_Aggregated_Message_Identifiers",
                        error.ParentErrorCode),
                    string.Join(",", customAggregatedErrorMessageIdentifiers));
            }

            if (customAggregatedErrorCausesIdentifiers.Count > 0)
            {
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Defined_Custom_Aggregated_Causes_Identifiers",
                        error.ParentErrorCode),
                    string.Join(",", customAggregatedErrorCausesIdentifiers));
            }

            if (customAggregatedErrorActionIdentifiers.Count > 0)
            {
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Defined_Custom_Aggregated_Action_Identifiers",
                        error.ParentErrorCode),
                    string.Join(",", customAggregatedErrorActionIdentifiers));
            }

            if (customAggregatedErrorSummaryIdentifiers.Count > 0)
            {
                resxWriter.AddResource(
                    string.Format(
                        "Error_{0}_Defined_Custom_Aggregated_Summary_Identifiers",
                        error.ParentErrorCode),
                    string.Join(",", customAggregatedErrorSummaryIdentifiers));
            }
        }

        /// <summary>
        /// Read the errors XML file from the given folder and populate the information internally.
        /// </summary>
        /// <param name="component">The component object to read error XML files for. [IN]</param>
        /// <param name="xsdPath">XSD path of the XML files to read. [IN]</param>
        /// <param name="xsdNamespace">XSD namespace of the XML files to read. [IN]</param>
        public void ParseXMLForComponent(ComponentType component, string xsdPath, string xsdNamespace)
        {
            // Set the xml verification options
            XmlReaderSettings validationSettings = new XmlReaderSettings();
            validationSettings.Schemas.Add(
                xsdNamespace,
                Environment.ExpandEnvironmentVariables(xsdPath));
            // With schema validation on, a file that does not match the XSD throws while it is
            // being deserialized.
            validationSettings.ValidationType = ValidationType.Schema;

            List<string> xmlInErrorsFolder = new List<string>();

            // Get all the xml files from all the directories in the list
            component.XmlFolderPickupLocation.ToList().ForEach(
                dir => xmlInErrorsFolder.AddRange(Directory.GetFiles(dir, "*.xml")));

            List<ErrorType> errors = new List<ErrorType>();

            // Process one xml at a time
            foreach (string xml in xmlInErrorsFolder)
            {
                try
                {
                    // Open of reader of XML
                    using (XmlReader reader = XmlReader.Create(xml, validationSettings))
                    {
                        // Make an xml serializer object of type SRSErrorType
                        XmlSerializer serializer = new XmlSerializer(typeof(SRSErrorType));

                        // Deserialize the xml file to a SRSErrorType object
                        SRSErrorType obj = (SRSErrorType)serializer.Deserialize(reader);

                        // Add all the errors to the list
                        errors.AddRange(obj.Error);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Xml parsing error for file: {0}. Message: {1}", xml, e.Message);
                    // The file name and message are logged and the exception is rethrown, so a
                    // single invalid file stops the whole run.
                    throw;
                }
            }

            // Sort the object based on error codes.
            errors = errors.OrderBy(e => e.ErrorCode).ToList();

            // Add to the internal data structure
            componentToErrorsMap[component] = errors;
        }

        /// <summary>
        /// Read the aggregated errors XML file from the given folder and 
        /// populate the information internally.
        /// </summary>
        /// <param name="component">The component object to read error XML files for. [IN]</param>
        /// <param name="xsdPath">XSD path of the XML files to read. [IN]</param>
        /// <param name="xsdNamespace">XSD namespace of the XML files to read. [IN]</param>
        public void ParseAggregatedErrorXMLForComponent(ComponentType component, string xsdPath, string xsdNamespace)
        {
            // Set the xml verification options
            XmlReaderSettings validationSettings = new XmlReaderSettings();
            validationSettings.Schemas.Add(
                xsdNamespace,
                Environment.ExpandEnvironmentVariables(xsdPath));
            validationSettings.ValidationType = ValidationType.Schema;

            List<string> xmlInErrorsFolder = new List<string>();

            // Get all the xml files from all the directories in the list
            component.AggregatedErrorsXmlFolderPickupLocation?.ToList().ForEach(
                dir => xmlInErrorsFolder.AddRange(Directory.GetFiles(dir, "*.xml")));

            List<AggregatedErrorType> errors = new List<AggregatedErrorType>();

            // Process one xml at a time
            foreach (string xml in xmlInErrorsFolder)
            {
                try
                {
                    // Open of reader of XML
                    using (XmlReader reader = XmlReader.Create(xml, validationSettings))
                    {
                        // Make an xml serializer object of type SRSAggregatedErrorType
                        XmlSerializer serializer = new XmlSerializer(typeof(SRSAggregatedErrorType));

                        // Deserialize the xml file to a SRSAggregatedErrorType object
                        SRSAggregatedErrorType obj = (SRSAggregatedErrorType)serializer.Deserialize(reader);

                        // Add all the errors to the list
                        errors.AddRange(obj.AggregatedError);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Xml parsing error for file: {0}. Message: {1}", xml, e.Message);
                    throw;
                }
            }

            // Sort the object based on error codes.
            errors = errors.OrderBy(e => e.ParentErrorCode).ToList();

            // Add to the internal data structure
            componentToAggregatedErrorsMap[component] = errors;
        }

        /// <summary>
        /// Generate the SRS consolidated errors XML file.
        /// </summary>
        /// <param name="component">The component object to generate error XML files for. [IN]</param>
        public void GenerateErrorsXmlForSRS(ComponentType component)
        {
            List<ErrorType> errors = componentToErrorsMap[component];

            // Only the component named "SRS" writes the combined Errors.xml. For every other
            // component this method does nothing.
            if (component.ComponentName == "SRS")
            {
                SRSErrorType emptyErrors = new SRSErrorType();
                emptyErrors.Error = errors.ToArray();

                // Set up all the required objects for serialization
                string serializedPath           = component.AutoGeneratedOutputLocation + @"\Errors.xml";
                XmlWriterSettings writerSettings    = new XmlWriterSettings();
                writerSettings.Indent = true;

                // Start the serialization
                using (XmlWriter writer = XmlWriter.Create(serializedPath, writerSettings))
                {
                    writer.WriteStartDocument();
                    writer.WriteComment("This is an auto-generated file. Any changes made here are lost. " +
                        "Please update the xml files in the Errors sub-folder.");

                    // Make an xml serializer object of type SRSErrorType
                    XmlSerializer serializer = new XmlSerializer(typeof(SRSErrorType));

                    // Serialize the file from a SRSErrorType object
                    serializer.Serialize(writer, emptyErrors);

                    // End the serialization.
                    writer.WriteEndDocument();
                    writer.Flush();
                }
            }
        }

        public void CheckForDuplicateErrorCodes()
        {
            // Maintain a dictionary of error codes => enum names.
            Dictionary<int, HashSet<string>> errorCodeToErrorNameMap = new Dictionary<int, HashSet<string>>();

            // Iterate over each component => errors map.
            foreach (KeyValuePair<ComponentType, List<ErrorType>> entry in componentToErrorsMap)
            {
                // Iterate over each error in the component.
                foreach (ErrorType error in entry.Value)
                {
                    // If error code not already in map, add it.
                    if (!errorCodeToErrorNameMap.ContainsKey(error.ErrorCode))
                    {
                        // A HashSet keyed by code is used, so one code defined by two errors with
                        // the same enum name does not count as a duplicate.
                        errorCodeToErrorNameMap[error.ErrorCode] = new HashSet<string>();
                    }

                    // Add error name to error code list.
                    errorCodeToErrorNameMap[error.ErrorCode].Add(error.EnumName);
                }
            }

            // Grab all error codes that map to more than one error.
            var duplicateErrorCodes = errorCodeToErrorNameMap.Where(entry => entry.Value.Count > 1)
                .Select(x => "ErrorCode: " + x.Key + ", EnumNames: " + string.Join(", ", x.Value)).ToList();

            // If any duplicate errors are found, throw an exception.
            if (duplicateErrorCodes.Any())
            {
                Console.WriteLine("Duplicate error codes across/within components. Culprits: ");
                duplicateErrorCodes.ForEach(dup => Console.WriteLine(dup)); 

                throw new InvalidDataException("Duplicate error codes across/within components.");
            }
        }

        public void CheckForParametersInSummary()
        {
            HashSet<string> summaryParameters = new HashSet<string>();

            // Iterate over each Component => Errors map to grab the summary string.
            foreach (KeyValuePair<ComponentType, List<ErrorType>> entry in componentToErrorsMap)
            {
                // Iterate over each error's summary
                foreach (ErrorType error in entry.Value)
                {
                    if (!string.IsNullOrWhiteSpace(error.Summary))
                    {
                        // Match against regex.
                        Match match = ErrorProcessor.ParameterRegex.Match(error.Summary);

                        // If we have a match, then add it to the list. 
                        // Note that match.NextMatch can return success, but have an empty value.
                        while (match.Success)
                        {
                            // Every parameter found in any summary is collected, so the message
                            // can list all of them before the exception is thrown.
                            summaryParameters.Add(match.Groups[0].ToString());

                            // Look for next match.
                            match = match.NextMatch();
                        }
                    }
                }
            }

            // If any parameters are found in summaries, throw an exception.
            if (summaryParameters.Any())
            {
                string summaryParameterResults = string.Join(", ", summaryParameters);
                Console.WriteLine("Summary string contains parameters. Culprits: "
                    + summaryParameterResults + ".");

                throw new InvalidDataException("Summary string contains parameters.");
            }
        }

        public void GenerateExceptionConstructorsForComponent(ComponentType component)
        {
            // Setup stream writer to the component's exception file.
            using (StreamWriter sw = System.IO.File.CreateText(
                string.Format(@"{0}\{1}", component.AutoGeneratedOutputLocation, component.ExceptionFileName)))
            {
                // Write out the copy right line.
                foreach (string str in SRSCodeGeneratorFormatters.ErrorCodeCopyrightLinesFormat)
                {
                    sw.WriteLine(str);
                }

                // Work on the first set of common lines (before the Exception type class attribute).
                List<string> namespaceStartingLines =
                    SRSCodeGeneratorFormatters.ErrorCodeClassStartingLinesFormat.ToList();
                namespaceStartingLines[0] = string.Format(
                    namespaceStartingLines[0],
                    component.ExceptionNamespace);

                for (int i = 0; i < namespaceStartingLines.Count; i++)
                {
                    sw.WriteLine(namespaceStartingLines[i]);
                }

                // Work on the second set of common lines (after the Exception type, before the enum map type).
                List<string> dictionStartingLines =
                    SRSCodeGeneratorFormatters.ErrorCodeSeverityStartingLinesFormat.ToList();
                dictionStartingLines[0] = string.Format(dictionStartingLines[0], component.ExceptionTypeClassName);
                dictionStartingLines[2] = string.Format(dictionStartingLines[2], component.ErrorCodeEnumName);
                dictionStartingLines[3] = string.Format(dictionStartingLines[3], component.ErrorCodeEnumName);

                for (int i = 0; i < dictionStartingLines.Count; i++)
                {
                    sw.WriteLine(dictionStartingLines[i]);
                }

                // Iterate over all the Errors and generate the information.
                List<ErrorType> Errors = componentToErrorsMap[component];

                foreach (ErrorType error in Errors)
                {
                    sw.WriteLine(
                        "                {{ {0}.{1}, \"{2}\"}},",
                        component.ErrorCodeEnumName,
                        error.EnumName,
                        error.Severity);
                }

                // Lines after the severity map.
                foreach (string str in SRSCodeGeneratorFormatters.ErrorCodeSeverityEndingLinesFormat)
                {
                    sw.WriteLine(str);
                }

                // Lines for Error tags mapping.
                this.GenerateErrorTagsForComponent(component, sw);

                // The named parameters class is generated only for non-extension components.
                bool isExtensionComponent = false;
                // For the extension component no NamedParameters class is written, but its keys
                // are still collected. Those keys are cleared again inside the generators that
                // follow.
                if (component.ComponentName == "SRSReplicationProviderExtension") {
                   isExtensionComponent = true;
               }

                HashSet<string> namedParamKeys;

                if (!isExtensionComponent)
                {
                    // Get unique parameters across all messages.
                    namedParamKeys = new HashSet<string>();

                    // Lines for static class start.
                    namespaceStartingLines =
                        SRSCodeGeneratorFormatters.NamedParametersStartingLinesFormat.ToList();
                    for (int i = 0; i < namespaceStartingLines.Count; i++)
                    {
                        sw.WriteLine(namespaceStartingLines[i]);
                    }

                    foreach (ErrorType error in Errors)
                    {
                        StringBuilder sb = new StringBuilder(error.Message);

                        // Replace any occurrences of "%%" in the string.
                        sb.Replace("%%", ErrorProcessor.ANSIIMarkerForPercent);

                        // Write message, recommended action, any possible causes.
                        foreach (ErrorProcessor.ErrorStringType errorStringType
                            in Enum.GetValues(typeof(ErrorProcessor.ErrorStringType)))
                        {
                            this.AddPublicConstStringMembers(error, errorStringType, ref namedParamKeys, sw);
                        }
                    }

                    // Lines for static class end.
                    foreach (string str in SRSCodeGeneratorFormatters.NamedParametersEndingLinesFormat)
                    {
                        sw.WriteLine(str);
                    }

                } else {
                    // Get unique parameters across all messages.
                    namedParamKeys = new HashSet<string>();
                    foreach (ErrorType error in Errors)
                    {
                        foreach (ErrorProcessor.ErrorStringType errorStringType
                            in Enum.GetValues(typeof(ErrorProcessor.ErrorStringType)))
                        {
                            // GetKeys only fills the set and writes nothing.
                            this.GetKeys(error, errorStringType, ref namedParamKeys);
                        }
                    }
                }

                this.GenerateComponentErrorCodeToMessageParametersDict(component, sw, ref namedParamKeys);
                this.GenerateExceptionsForComponent(component, sw, ref namedParamKeys);
                this.GenerateHttpStatusCodeMap(component, sw);

                // Write out the last few lines.
                foreach (string str in SRSCodeGeneratorFormatters.ExceptionEndingLinesFormat)
                {
                    sw.WriteLine(str);
                }
            }
        }

        /// <summary>
        /// Generate the resx file with the error resources for the component.
        /// </summary>
        /// <param name="component">The component object to generate file for. [IN]</param>
        public void GenerateResxForComponent(ComponentType component)
        {
            using (ResXResourceWriter resxWriter =
                new ResXResourceWriter(
                        component.AutoGeneratedOutputLocation + @"\" + component.ResxFileName))
            {
                // Generate individual errors.
                foreach (ErrorType error in componentToErrorsMap[component])
                {
                    AddResource(error, resxWriter);
                }

                // Generate combinations.
                foreach (AggregatedErrorType aggregatedError in componentToAggregatedErrorsMap[component])
                {
                    AddResource(aggregatedError, resxWriter);
                }
            }
        }

        /// <summary>
        /// Add the error resources for the component to the given resx writer.
        /// </summary>
        /// <param name="resxWriter">The ResXResourceWriter to write to. [IN]</param>
        public void GenerateResxForComponent(ComponentType component, ResXResourceWriter resxWriter)
        {
            // Generate individual errors.
            foreach (ErrorType error in componentToErrorsMap[component])
            {
                AddResource(error, resxWriter);
            }

            // Generate combinations.
            foreach (AggregatedErrorType aggregatedError in componentToAggregatedErrorsMap[component])
            {
                AddResource(aggregatedError, resxWriter);
            }
        }

        public void GenerateEnumForComponent(ComponentType component)
        {
            // Components whose enum file name starts with "NotApplicable" (the case is ignored)
            // get no enum file.
            if (component.ErrorCodeEnumFileName.StartsWith("NotApplicable", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Pass our convention check, so lets create some files.
            // Setup stream writer to the component's enum file.
            using (StreamWriter sw = System.IO.File.CreateText(
                string.Format(@"{0}\{1}", component.AutoGeneratedOutputLocation, component.ErrorCodeEnumFileName)))
            {
                // Write out the copy right line.
                foreach (string str in SRSCodeGeneratorFormatters.ErrorCodeCopyrightLinesFormat)
                {
                    sw.WriteLine(str);
                }

                // Work on the first set of common lines (before the enum members).
                List<string> commonStartingLines =
                    SRSCodeGeneratorFormatters.ErrorCodeEnumStartingLinesFormat.ToList();
                commonStartingLines[0] = string.Format(commonStartingLines[0], component.ExceptionNamespace);
                commonStartingLines[2] = string.Format(commonStartingLines[2], component.ErrorCodeEnumName);

                for (int i = 0; i < commonStartingLines.Count; i++)
                {
                    sw.WriteLine(commonStartingLines[i]);
                }

                // Iterate over all the errors and generate the information.
                List<ErrorType> errorList = componentToErrorsMap[component];

                foreach (ErrorType error in errorList)
                {
                    sw.WriteLine(
                        "        {0,-60:G} = {1},",
                        error.EnumName,
                        error.ErrorCode);
                }

                // temporary solution to make SRS compatible with ReplicationProvider enums
                if (component.ComponentName == "SRS") {
                    // Single throws unless exactly one parsed component has this name, so the SRS
                    // enum can only be generated after the extension component has been parsed.
                    ComponentType sideCar = componentToErrorsMap.Single(m => m.Key.ComponentName == "SRSReplicationProviderExtension").Key;
                    // The extension's errors are appended to the SRS enum.
                    // CheckForDuplicateErrorCodes covers every component, so these codes do not
                    // collide with the SRS codes when that check has been run first.
                    List<ErrorType> errorListOfSideCar = componentToErrorsMap[sideCar];
                    foreach (ErrorType error in errorListOfSideCar)
                    {
                        sw.WriteLine(
                            "        {0,-60:G} = {1},",
                            error.EnumName,
                            error.ErrorCode);
                    }
                }

                // Lines at the end of the enum.
                foreach (string str in SRSCodeGeneratorFormatters.ErrorCodeEnumEndingLinesFormat)
                {
                    sw.WriteLine(str);
                }
            }
        }

        public void GenerateErrorTagsAndDisplayCodes(ComponentType component)
        {
            // Setup stream writer to the component's exception file.
            using (StreamWriter sw = System.IO.File.CreateText(
                string.Format(@"{0}\{1}", component.AutoGeneratedOutputLocation, component.ExceptionFileName)))
            {
                // Write out the copy right line.
                foreach (string str in SRSCodeGeneratorFormatters.ErrorCodeCopyrightLinesFormat)
                {
                    sw.WriteLine(str);
                }

                // Work on the first set of common lines (before the Exception type class attribute).
                List<string> namespaceStartingLines =
                    SRSCodeGeneratorFormatters.ErrorCodeClassStartingLinesFormat.ToList();
                namespaceStartingLines[0] = string.Format(
                    namespaceStartingLines[0],
                    component.ExceptionNamespace);

                for (int i = 0; i < namespaceStartingLines.Count; i++)
                {
                    sw.WriteLine(namespaceStartingLines[i]);
                }

                // This writes the same file as GenerateExceptionConstructorsForComponent, so
                // whichever of the two runs last decides what the file contains.
                this.GenerateErrorTagsForComponent(component, sw);
                this.GenerateEnumNameDisplayCodeMap(component, sw);

                // Close the class
                sw.WriteLine("}");
            }
        }

        /// <summary>
        /// Helper function to generate public const string members for named parameters.
        /// An example of this output:
        /// public const string SourceNodeId = "SourceNodeId";
        /// </summary>
        /// <param name="error">The error to read the parameters from. [IN]</param>
        /// <param name="errorStringType">The string type. [IN]</param>
        /// <param name="keys">The keys already written. [IN/OUT]</param>
        /// <param name="sw">The StreamWriter to write to. [IN]</param>
        private void AddPublicConstStringMembers(ErrorType error, ErrorProcessor.ErrorStringType errorStringType,
            ref HashSet<string> keys, StreamWriter sw)
        {
            string errorString = this.GetErrorStringFromType(error, errorStringType);

            // Match against regex.
            MatchCollection matches = ErrorProcessor.ParameterRegex.Matches(errorString);

            // Only generate keys that don't already exist.
            foreach (Match match in matches)
            {
                // The match includes the leading '%' and the trailing ';', so one character is cut
                // from each end. For "%NodeId;" the key is "NodeId".
                var key = match.Value.Substring(1, match.Length - 2);
                if (keys.Add(key))
                {
                    sw.WriteLine("        public const string {0} = \"{1}\";", key, key);
                }
            }
        }

        private void GetKeys(ErrorType error, ErrorProcessor.ErrorStringType errorStringType,
            ref HashSet<string> keys)
        {
            string errorString = this.GetErrorStringFromType(error, errorStringType);

            // Match against regex.
            MatchCollection matches = ErrorProcessor.ParameterRegex.Matches(errorString);

            foreach (Match match in matches)
            {
                var key = match.Value.Substring(1, match.Length - 2);
                keys.Add(key);
            }
        }

        private string GetErrorStringFromType(ErrorType error,
            ErrorProcessor.ErrorStringType errorStringType)
        {
            // Message is the default; PossibleCauses and RecommendedAction replace it.
            string errorString = error.Message;

            switch (errorStringType)
            {
                case ErrorProcessor.ErrorStringType.PossibleCauses:
                    errorString = error.PossibleCauses;
                    break;
                case ErrorProcessor.ErrorStringType.RecommendedAction:
                    errorString = error.RecommendedAction;
                    break;
            }

            return errorString;
        }

        /// <summary>
        /// Helper function to build the constructor argument list from the named parameters
        /// not yet seen.
        /// 
        /// An example of this output:
        /// string SRSOperationType, string PeerNodeConfigId, 
        /// </summary>
        /// <param name="error">The error to read the parameters from. [IN]</param>
        private string GetConstructorArgumentList(ErrorType error,
            ErrorProcessor.ErrorStringType errorStringType, ref HashSet<string> keys)
        {
            StringBuilder sb = new StringBuilder();
            string errorString = this.GetErrorStringFromType(error, errorStringType);

            // Match against regex.
            MatchCollection matches = ErrorProcessor.ParameterRegex.Matches(errorString);

            foreach (Match match in matches)
            {
                string key = match.Value.Substring(1, match.Length - 2);
                if (keys.Add(key))
                {
                    sb.AppendFormat("string {0}, ", key);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Helper function to generate the Exception class definitions.
        /// </summary>
        /// <param name="component">The component object to generate file for. [IN]</param>
        private HashSet<string> GenerateExceptionsForComponent(ComponentType component, StreamWriter sw, ref HashSet<string> keys)
        {
            // New line to demarcate Exceptions.
            sw.WriteLine();

            // Lines for exception class start.
            List<string> namespaceStartingLines =
                SRSCodeGeneratorFormatters.ExceptionStartingLinesFormat.ToList();
            namespaceStartingLines[0] = string.Format(
                namespaceStartingLines[0],
                component.ExceptionTypeClassName);
            for (int i = 0; i < namespaceStartingLines.Count; i++)
            {
                sw.WriteLine(namespaceStartingLines[i]);
            }

            List<ErrorType> Errors = componentToErrorsMap[component];

            // Write message, recommended action, any possible causes.
            foreach (ErrorType error in Errors)
            {
                // Keys are cleared for each error so that the argument list and the generated
                // dictionary hold only this error's parameters. After the loop the set holds the
                // last error's keys, and that set is what the method returns.
                keys.Clear();
                StringBuilder sb = new StringBuilder(error.Message);

                // Replace any occurrences of "%%" in the string.
                sb.Replace("%%", ErrorProcessor.ANSIIMarkerForPercent);

                string constructorArgumentList = string.Empty;

                // The loop covers Message, PossibleCauses and RecommendedAction in that order. A
                // key seen in an earlier string is not added again, so arguments follow the order
                // in which they first appear.
                foreach (ErrorProcessor.ErrorStringType errorStringType
                    in Enum.GetValues(typeof(ErrorProcessor.ErrorStringType)))
                {
                    constructorArgumentList += this.GetConstructorArgumentList(error, errorStringType, ref keys);
                }

                // Each argument is appended with a trailing ", ", so the trailing comma and space
                // are trimmed here. With the parameters A and B, "string A, string B, " becomes
                // "string A, string B".
                constructorArgumentList = constructorArgumentList.Trim(new char[] { ',', ' ' });

                // Write method header.
                sw.WriteLine(
                    "        public static {0} {1}({2})",
                    component.ExceptionTypeClassName,
                    error.EnumName,
                    constructorArgumentList);

                // An error with no parameters builds its exception with a null parameter
                // dictionary.
                if (!string.IsNullOrEmpty(constructorArgumentList))
                {
                    // Lines for exception body start.
                    sw.WriteLine("        {");
                    sw.WriteLine("            return new {0}(", component.ExceptionTypeClassName);
                    sw.WriteLine("                {0}.{1},", component.ErrorCodeEnumName, error.EnumName);
                    sw.WriteLine("                new System.Collections.Generic.Dictionary<string, string>()");
                    
                    // Begin dictionary
                    sw.WriteLine("                {");

                    // Insert string
                    foreach (string key in keys)
                    {
                        sw.WriteLine("                    {{ NamedParameters.{0}, {1} }},",
                            key, key);
                    }

                    // End dictionary
                    sw.WriteLine("                });");

                    // Lines for exception body end.
                    sw.WriteLine("        }");
                }
                else
                {
                    // Lines for exception body start.
                    sw.WriteLine("        {");
                    sw.WriteLine("            return new {0}({1}.{2}, null);",
                        component.ExceptionTypeClassName,
                        component.ErrorCodeEnumName,
                        error.EnumName);

                    // Lines for exception body end.
                    sw.WriteLine("        }");
                }

                // Blank line for next Error exception method.
                sw.WriteLine(string.Empty);
            }

            return keys;
        }

        private void GenerateComponentErrorCodeToMessageParametersDict(ComponentType component, StreamWriter sw,
            ref HashSet<string> keys)
        {
            // Lines for the message parameters map start.
            List<string> commonStartingLines =
                SRSCodeGeneratorFormatters.ErrorCodesMessageParamsMapStartingLinesFormat.ToList();
            commonStartingLines[0] = string.Format(commonStartingLines[0], component.ExceptionTypeClassName);
            commonStartingLines[2] = string.Format(commonStartingLines[2], component.ErrorCodeEnumName);
            commonStartingLines[3] = string.Format(commonStartingLines[3], component.ErrorCodeEnumName);

            for (int i = 0; i < commonStartingLines.Count; i++)
            {
                sw.WriteLine(commonStartingLines[i]);
            }

            List<ErrorType> Errors = componentToErrorsMap[component];

            // Write message, recommended action, any possible causes.
            foreach (ErrorType error in Errors)
            {
                // Cleared for each error so that the list written for this error holds only its
                // own parameters. Because the set is shared by reference, its contents afterwards
                // belong to the last error.
                keys.Clear();
                StringBuilder sb = new StringBuilder(error.Message);

                // Replace any occurrences of "%%" in the string.
                sb.Replace("%%", ErrorProcessor.ANSIIMarkerForPercent);

                string constructorArgumentList = string.Empty;

                foreach (ErrorProcessor.ErrorStringType errorStringType
                    in Enum.GetValues(typeof(ErrorProcessor.ErrorStringType)))
                {
                    constructorArgumentList += this.GetConstructorArgumentList(error, errorStringType, ref keys);
                }

                constructorArgumentList = constructorArgumentList.Trim(new char[] { ',', ' ' });

                // Write List<string> keys.
                if (!string.IsNullOrEmpty(constructorArgumentList))
                {
                    sw.WriteLine("                {");
                    sw.WriteLine("                    {0}.{1},", component.ErrorCodeEnumName, error.EnumName);
                    sw.WriteLine("                    new System.Collections.Generic.List<string>()");
                    sw.WriteLine("                    {");

                    foreach (string key in keys)
                    {
                        sw.WriteLine("                        NamedParameters.{0},", key);
                    }

                    sw.WriteLine("                    }");
                    sw.WriteLine("                },");
                }
                else
                {
                    sw.WriteLine("                {");
                    sw.WriteLine("                    {0}.{1},", component.ErrorCodeEnumName, error.EnumName);
                    sw.WriteLine("                    new System.Collections.Generic.List<string>()");
                    sw.WriteLine("                },");
                }
            }

            // Lines at the end of the message parameters map.
            foreach (string str in SRSCodeGeneratorFormatters.ErrorCodesMessageParamsMapEndingLinesFormat)
            {
                sw.WriteLine(str);
            }
        }

        private void GenerateHttpStatusCodeMap(ComponentType component, TextWriter sw)
        {
            List<string> commonStartingLines = SRSCodeGeneratorFormatters.ErrorCodeToHttpStatusCodeStartingLinesFormat;

            // Fill in the enum name.
            commonStartingLines[0] = string.Format(commonStartingLines[0], component.ErrorCodeEnumName);
            commonStartingLines[1] = string.Format(commonStartingLines[1], component.ErrorCodeEnumName);

            // Fill our textwriter with lines.
            commonStartingLines.ForEach(sw.WriteLine);

            foreach (var item in this.componentToErrorsMap[component])
            {
                // Errors without an HTTP status code are left out of the map.
                if (item.HttpStatusCode != null)
                {
                    sw.WriteLine("                {{ {0}.{1}, {2} }},", component.ErrorCodeEnumName, item.EnumName, @"System.Net.HttpStatusCode." + item.HttpStatusCode);
                }
            }

            // Lines at the end of the file
            SRSCodeGeneratorFormatters.ErrorCodeToHttpStatusCodeEndingLinesFormat.ForEach(sw.WriteLine);
        }

        /// <summary>
        /// Generates the error tag map
        /// </summary>
        /// <param name="component">The component object to generate file for</param>
        /// <param name="sw">The StreamWriter containing the content of the file</param>
        private void GenerateErrorTagsForComponent(ComponentType component, StreamWriter sw)
        {
            // Lines for error tags map start.
            List<string> namespaceStartingLines =
                SRSCodeGeneratorFormatters.ErrorCodeTagsStartingLinesFormat.ToList();
            namespaceStartingLines[0] = string.Format(namespaceStartingLines[0], component.ExceptionTypeClassName);
            namespaceStartingLines[2] = string.Format(namespaceStartingLines[2], component.ErrorCodeEnumName);
            namespaceStartingLines[3] = string.Format(namespaceStartingLines[3], component.ErrorCodeEnumName);

            for (int i = 0; i < namespaceStartingLines.Count; i++)
            {
                sw.WriteLine(namespaceStartingLines[i]);
            }

            foreach (ErrorType error in this.componentToErrorsMap[component])
            {
                List<string> errorLines = SRSCodeGeneratorFormatters.ErrorCodeTagsFormat.ToList();

                // The fourth template line is the pattern for one tag. It is taken out here and
                // then inserted again once for each tag that has a value.
                string insertLine = errorLines[3];

                // Remove this line so that it's not counted when the rest of the lines are written to the file
                // This will be replaced by the implementation below
                errorLines.RemoveAt(3);
                errorLines[0] = string.Format(errorLines[0], component.ErrorCodeEnumName, error.EnumName);

                if (error.ErrorTags != null)
                {
                    var errorTagProperties = error.ErrorTags.GetType().GetProperties(
                        BindingFlags.Public | BindingFlags.Instance);

                    foreach (PropertyInfo prop in errorTagProperties)
                    {
                        // If the value is a string
                        if ((prop.PropertyType == typeof(string)) &&
                            !string.IsNullOrEmpty(prop.GetValue(error.ErrorTags) as string))
                        {
                            string tempString = prop.GetValue(error.ErrorTags) as string;
                            // The template takes {0} for the property name and {1} for its value.
                            string tempLine = string.Format(string.Copy(insertLine), prop.Name, tempString);

                            // Insert the content at the 3rd index (which is where the 4th line was)
                            errorLines.Insert(3, tempLine);
                        }

                        // Check if the value is a bool that we need to watch out for
                        else if ((prop.PropertyType == typeof(bool)) && !prop.Name.EndsWith("Specified") && 
                            ((bool)errorTagProperties.Single(item => item.Name.Equals(prop.Name + "Specified"))
                            .GetValue(error.ErrorTags)))
                        {
                            // generate the proper parameter
                            string tempLine = string.Format(string.Copy(insertLine), prop.Name, prop.GetValue(error.ErrorTags));
                            // Each insert goes in at index 3 and pushes the earlier ones down, so
                            // tags come out in the reverse of the order the properties were read.
                            errorLines.Insert(3, tempLine);
                        }
                    }
                }

                foreach (string line in errorLines)
                {
                    sw.WriteLine(line);
                }
            }

            // Write out the last few lines.
            foreach (string str in SRSCodeGeneratorFormatters.ErrorCodeTagsEndingLinesFormat)
            {
                sw.WriteLine(str);
            }
        }

        private void GenerateEnumNameDisplayCodeMap(ComponentType component, StreamWriter sw)
        {
            // Lines for display code map start.
            List<string> commonStartingLines =
                SRSCodeGeneratorFormatters.EnumNameDisplayCodeMapStartingLinesFormat.ToList();
            commonStartingLines[0] = string.Format(
                commonStartingLines[0],
                component.ExceptionTypeClassName);

            for (int i = 0; i < commonStartingLines.Count; i++)
            {
                sw.WriteLine(commonStartingLines[i]);
            }

            foreach (ErrorType error in this.componentToErrorsMap[component])
            {
                // Only errors that have a display code get an entry.
                if (error.EnumNameDisplayCode != null)
                {
                    List<string> commonLines =
                        SRSCodeGeneratorFormatters.EnumNameDisplayCodeMapFormat.ToList();
                    commonLines[0] = string.Format(commonLines[0], error.EnumName, error.EnumNameDisplayCode);

                    foreach (string str in commonLines)
                    {
                        sw.WriteLine(str);
                    }
                }
            }

            // Lines between the display code map and the end of the file.
            foreach (string str in SRSCodeGeneratorFormatters.EnumNameDisplayCodeMapEndingLinesFormat)
            {
                sw.WriteLine(str);
            }
        }
    }
}
