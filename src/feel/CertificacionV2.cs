/*
 * Describes one document as nested classes for XmlSerializer: a Root with version, country code,
 * header, seller, buyer, item list, totals and extra document info, each part its own class.
 * Properties become child elements named after the property unless marked XmlAttribute. Arrays get
 * a wrapper element named after the property, and XmlArrayItem names the children inside it. The
 * classes hold values only and run no logic, so whatever code fills them decides what is written.
 */
using System;
using System.Xml.Serialization;

namespace WS_Feel.feel.CertificacionV2
{
    /// <summary>
    /// With no XmlRoot attribute, the root element is named Root after the class. Value-type
    /// properties such as Version are always written, even when left at 0.
    /// </summary>
    public class Root
    {
        public decimal Version { get; set; }
        public string CountryCode { get; set; }
        public RootHeader Header { get; set; }
        public RootSeller Seller { get; set; }
        public RootBuyer Buyer { get; set; }
        /// <summary>
        /// Serializes as an Items element holding one Item element per entry; a null array writes
        /// no Items element at all.
        /// </summary>
        [XmlArrayItem("Item")]
        public RootItem[] Items { get; set; }
        public RootTotals Totals { get; set; }
        public RootAdditionalDocumentInfo AdditionalDocumentInfo { get; set; }
    }

    public class RootHeader
    {
        public string DocType { get; set; }
        /// <summary>
        /// XmlSerializer writes this as xs:dateTime, and the DateTime's Kind decides the suffix:
        /// Utc gives Z, Local gives an offset, Unspecified gives none.
        /// </summary>
        public DateTime IssuedDateTime { get; set; }
        public string Currency { get; set; }
    }

    public class RootSeller
    {
        /// <summary>
        /// Being uint, the tax id can only hold digits from 0 to 4,294,967,295, with no leading
        /// zeros, letters or dashes.
        /// </summary>
        public uint TaxID { get; set; }
        public RootSellerTaxIDAdditionalInfo TaxIDAdditionalInfo { get; set; }
        public string Name { get; set; }
        public RootSellerContact Contact { get; set; }
        /// <summary>
        /// The XML element name is the property name as spelled here, so renaming AdditionlInfo,
        /// AditionalData or AditionalInfo changes the output.
        /// </summary>
        [XmlArrayItem("Info")]
        public RootSellerInfo[] AdditionlInfo { get; set; }
        public RootSellerBranchInfo BranchInfo { get; set; }
    }

    public class RootSellerTaxIDAdditionalInfo
    {
        public RootSellerTaxIDAdditionalInfoInfo Info { get; set; }
    }

    public class RootSellerTaxIDAdditionalInfoInfo
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
    }

    public class RootSellerContact
    {
        public RootSellerContactEmailList EmailList { get; set; }
    }

    public class RootSellerContactEmailList
    {
        public string Email { get; set; }
    }

    public class RootSellerInfo
    {
        [XmlAttribute]
        public string Name { get; set; }
        /// <summary>
        /// Data and Value are bytes, so each attribute only takes 0 to 255.
        /// </summary>
        [XmlAttribute]
        public byte Data { get; set; }
        [XmlAttribute]
        public byte Value { get; set; }
    }

    public class RootSellerBranchInfo
    {
        public byte Code { get; set; }
        public string Name { get; set; }
        public RootSellerBranchInfoAddressInfo AddressInfo { get; set; }
    }

    public class RootSellerBranchInfoAddressInfo
    {
        public string Address { get; set; }
        /// <summary>
        /// City is a numeric code from 0 to 65535, not a name.
        /// </summary>
        public ushort City { get; set; }
        public string District { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }

    public class RootBuyer
    {
        public uint TaxID { get; set; }
        public string Name { get; set; }
        public RootBuyerContact Contact { get; set; }
        public RootBuyerAddressInfo AddressInfo { get; set; }
    }

    public class RootBuyerContact
    {
        public RootBuyerContactEmailList EmailList { get; set; }
    }

    public class RootBuyerContactEmailList
    {
        public string Email { get; set; }
    }

    public class RootBuyerAddressInfo
    {
        public string Address { get; set; }
        public ushort City { get; set; }
        public string District { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }

    public class RootItem
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public string UnitOfMeasure { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Discounts and Taxes each hold one child, so an item can carry at most one discount and
        /// one tax.
        /// </summary>
        public RootItemDiscounts Discounts { get; set; }
        public RootItemTaxes Taxes { get; set; }
        public RootItemTotals Totals { get; set; }
    }

    public class RootItemDiscounts
    {
        public RootItemDiscountsDiscount Discount { get; set; }
    }

    public class RootItemDiscountsDiscount
    {
        public decimal Amount { get; set; }
    }

    public class RootItemTaxes
    {
        public RootItemTaxesTax Tax { get; set; }
    }

    public class RootItemTaxesTax
    {
        public byte Code { get; set; }
        public string Description { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal Amount { get; set; }
    }

    public class RootItemTotals
    {
        public decimal TotalItem { get; set; }
    }

    public class RootTotals
    {
        public RootTotalsTotalTaxes TotalTaxes { get; set; }
        public RootTotalsGrandTotal GrandTotal { get; set; }
    }

    public class RootTotalsTotalTaxes
    {
        public RootTotalsTotalTaxesTotalTax TotalTax { get; set; }
    }

    public class RootTotalsTotalTaxesTotalTax
    {
        public string Description { get; set; }
        public decimal Amount { get; set; }
    }

    public class RootTotalsGrandTotal
    {
        public decimal InvoiceTotal { get; set; }
    }

    public class RootAdditionalDocumentInfo
    {
        public RootAdditionalDocumentInfoAdditionalInfo AdditionalInfo { get; set; }
    }

    public class RootAdditionalDocumentInfoAdditionalInfo
    {
        public uint Code { get; set; }
        public string Type { get; set; }
        [XmlArrayItem("Data")]
        public RootAdditionalDocumentInfoAdditionalInfoData[] AditionalData { get; set; }
        /// <summary>
        /// Holds a single Info, unlike AditionalData, which is an array.
        /// </summary>
        public RootAdditionalDocumentInfoAdditionalInfoAditionalInfo AditionalInfo { get; set; }
    }

    public class RootAdditionalDocumentInfoAdditionalInfoData
    {
        [XmlAttribute]
        public string Name { get; set; }
        /// <summary>
        /// XmlElement on an array writes no wrapper: each entry becomes an Info element placed
        /// directly inside its Data element.
        /// </summary>
        [XmlElement("Info")]
        public RootAdditionalDocumentInfoAdditionalInfoDataInfo[] Info { get; set; }
    }

    public class RootAdditionalDocumentInfoAdditionalInfoDataInfo
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
    }

    public class RootAdditionalDocumentInfoAdditionalInfoAditionalInfo
    {
        public RootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo Info { get; set; }
    }

    public class RootAdditionalDocumentInfoAdditionalInfoAditionalInfoInfo
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
    }
}
