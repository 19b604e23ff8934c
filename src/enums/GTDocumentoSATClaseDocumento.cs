using System.CodeDom.Compiler;
using System.Xml.Serialization;

[System.SerializableAttribute()]
[XmlTypeAttribute(AnonymousType=true, Namespace="http://www.sat.gob.gt/dte/fel/0.2.0")]
[GeneratedCodeAttribute("xsd", "4.8.3928.0")]
public enum GTDocumentoSATClaseDocumento {
    
    dte,
}
