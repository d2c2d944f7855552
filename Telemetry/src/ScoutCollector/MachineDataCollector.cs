/*
 * Collects this machine's telemetry into a package. A ScoutUtils instance loads the machine
 * data-point XML, writes a Manifest.xml entry, and writes a CSV of computer-system and
 * operating-system details named after the machine's FQDN. Each child element of the XML root
 * whose DataPoint attribute is "TRUE" is then passed to DoCollect, either in parallel or one at a
 * time depending on the package context. Each stage reports progress and errors to the context
 * journal instead of throwing, so a failure in one stage or data point does not stop the others.
 */
namespace Telemetry.ScoutCollector
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Text;
    using System.Xml;
    using System.Threading.Tasks;

        /// <summary>
        /// Exported for MEF composition under the ICollector contract.
        /// </summary>
        [Export(typeof(ICollector))]
        public class MachineDataCollector : Telemetry.ICollector
        {
            public MachineDataCollector()
            {
            }

            /// <summary>
            /// Virtual so that a subclass can change how a single data-point element is collected;
            /// the base version hands the element to ScoutUtils along with the shared package
            /// writer.
            /// </summary>
            virtual public void DoCollect(ScoutUtils util, string parentDir, XmlElement node, IPackageWriter packageWriter)
            {
                util.DoCollect(parentDir, node, packageWriter);
            }

            public void Collect(IPackageWriter packageWriter, PackageContext context)
            {
                try
                {
                    ScoutUtils util = new ScoutUtils(context);
                    // The path is resolved relative to util.curpath, so the XML must sit in a
                    // DataPointsConfiguration folder beneath it.
                    util.LoadXmlDocument(Path.Combine(util.curpath, ConstantStrings.MachineXML));
                    util.AddFQDN();

                    context.Journal.AddMessage("MachineDataCollector", "Beginning collecting machine information.");

                    using (MemoryStream ms = new MemoryStream())
                    {
                        util.CreateManifest(ms);
                        // The manifest is rewound to the start so WritePackage reads it from the
                        // first byte.
                        ms.Seek(0, SeekOrigin.Begin);
                        packageWriter.WritePackage(ConstantStrings.strManifest, ms);

                        context.Journal.AddMessage(ConstantStrings.Scout, "Manifest Created.");
                    }

                    XmlElement rootElement = util.dataPoints.DocumentElement;
                    string parentDir = "";
                    // The comparison is exact and case-sensitive, so only DataPoint="TRUE" selects
                    // an element; a missing attribute reads as an empty string and the element is
                    // skipped.
                    List<XmlElement> nodeList =
                                rootElement.Cast<XmlElement>().Where(innerElement => innerElement.GetAttribute("DataPoint").Equals("TRUE")).ToList();

                    try
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // leaveOpen is true, so disposing the writer flushes the CSV into ms
                            // without closing it, and the stream can still be rewound and written
                            // below.
                            using (var writer = new StreamWriter(ms, new UTF8Encoding(), 1024, true))
                            {
                                Collection<PSObject> objStrSysInfo = util.ExecutePSScript(ConstantStrings.strMachineSysInfo, true);
                                Collection<PSObject> objStrOsInfo = util.ExecutePSScript(ConstantStrings.strMachineOSInfo,true); 

                                Collection<PSObject> objResult = new Collection<PSObject>();
                                // Only the first object from each query goes into the CSV. An
                                // empty result makes the indexer throw, the catch below journals
                                // it, and collection carries on with the data points.
                                objResult.Add(objStrSysInfo[0]);
                                objResult.Add(objStrOsInfo[0]);

                                if (null != objResult)
                                {
                                    util.WriteCollection(writer, objResult);
                                }
                            }
                            ms.Seek(0, SeekOrigin.Begin);
                            // parentDir is empty, so the CSV is placed at the package root and
                            // named as the FQDN plus ".csv".
                            packageWriter.WritePackage(parentDir + util.machineFQDN + ".csv", ms);
                        }
                    }
                    catch (Exception e)
                    {
                        context.Journal.AddMessage("MachineDataCollector", "Error: while creating machine info csv " + e);
                    }

                    // In parallel mode the one util and packageWriter are used by several threads
                    // at once. Each node's exception is caught inside the lambda, so one failure
                    // does not end ForEach with an AggregateException.
                    if (context.isParallel)
                    {
                        Parallel.ForEach(nodeList, node =>
                        {
                            try
                            {
                                DoCollect(util, parentDir, node, packageWriter);
                            }
                            catch (Exception localEx1)
                            {
                                context.Journal.AddMessage("MachineDataCollector", "An Error occured while parallel collection of Machine Data Point: " + localEx1.Message);
                            }
                        }
                        );
                    }
                    else
                    {
                        // The sequential path uses the same per-node catch, so a failing data
                        // point is journaled and the loop moves on.
                        foreach (XmlElement node in nodeList)
                        {
                            try
                            {
                                DoCollect(util, parentDir, node, packageWriter);
                            }
                            catch (Exception localEx1)
                            {
                                context.Journal.AddMessage("MachineDataCollector", "An Error occured while collecting Machine Data Point: " + localEx1.Message);
                            }
                        }
                    }

                    context.Journal.AddMessage("MachineDataCollector", "Completed collecting machine information.");
                }
                catch (Exception ex)
                {
                        context.Journal.AddMessage("MachineDataCollector", "An Error occured while collecting Machine Info: " + ex.Message);
                }
            }

            public string ZipEntryName
            {
                get
                {
                    return ConstantStrings.Scout;
                }
            }

            public bool HaveDataAvailable(PackageContext context)
            {
                // Always returns true; no check is made before collecting.
                return true;
            }

            public string CollectorID
            {
                get
                {
                    return "localdata";
                }
            }
        }
}
