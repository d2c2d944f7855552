using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;

namespace Telemetry.Collection
{
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="DataPoints.xsd")]
    public class DataPoint {
        
        private string outputNameField;
        
        private Parameter[] parametersField;

        public string GetParameter(string name)
        {
            if (Parameters == null)
            {
                throw new System.InvalidOperationException(string.Format("Data point {0} doesn't have parameters defined", OutputName));
            }
            foreach (var parameter in Parameters)
            {
                if (string.Compare(parameter.Name, name, System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return parameter.Value;
                }
            }

            throw new KeyNotFoundException(string.Format("Data point {0} doesn't have parameter {1}", OutputName, name));
        }
        
        /// <remarks/>
        public string OutputName {
            get {
                return this.outputNameField;
            }
            set {
                this.outputNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Parameter[] Parameters {
            get {
                return this.parametersField;
            }
            set {
                this.parametersField = value;
            }
        }
    }
    
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="DataPoints.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="DataPoints.xsd", IsNullable=false)]
    public class RootNode {
        
        private string uploadUriField;
        
        private string productNameField;
        
        private string productVersionField;

        private string vDACeipCollectionPathField;

        private Collector[] collectorsField;
        
        private string versionField;
        
        public string UploadUri {
            get {
                return this.uploadUriField;
            }
            set {
                this.uploadUriField = value;
            }
        }
        
        public string ProductName {
            get {
                return this.productNameField;
            }
            set {
                this.productNameField = value;
            }
        }
        
        public string ProductVersion {
            get {
                return this.productVersionField;
            }
            set {
                this.productVersionField = value;
            }
        }

        public string VDACeipCollectionPath
        {
            get
            {
                return this.vDACeipCollectionPathField;
            }
            set
            {
                this.vDACeipCollectionPathField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public Collector[] Collectors {
            get {
                return this.collectorsField;
            }
            set {
                this.collectorsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }


        private static RootNode instance = null;

        public static RootNode Instance
        {
            get
            {
                if (instance == null)
                {
                    XmlDocument document = new XmlDocument();

                    var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    document.Load(Path.Combine(assemblyFolder, "DataPointsConfiguration\\CeipDataPoints.xml"));
                    
                    XmlSerializer serializer = new XmlSerializer(typeof(RootNode));
                    instance = serializer.Deserialize(new XmlNodeReader(document)) as RootNode;
                }

                return instance;
            }
        }

        public Collector GetCollector(CollectorID collectorId)
        {
            foreach (var collector in Collectors)
            {
                if (collector.Name == collectorId)
                {
                    return collector;
                }
            }

            return null;
        }
    }
    
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="DataPoints.xsd")]
    public class Collector {
        
        private CollectorID nameField;
        
        private DataPoint[] dataPointsField;
        
        /// <remarks/>
        public CollectorID Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)]
        public DataPoint[] DataPoints {
            get {
                return this.dataPointsField;
            }
            set {
                this.dataPointsField = value;
            }
        }
    }
    
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="DataPoints.xsd")]
    public class Parameter {
        
        private string nameField;
        
        private string valueField;
        
        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
