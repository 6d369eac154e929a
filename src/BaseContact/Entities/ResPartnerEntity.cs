/*
 * Holds one partner row as the Dapper repository reads and writes it. Its properties define the
 * table's columns through the repository's snake-case map, both in the upsert and in the SELECT *
 * mapping. SaveOneAsync and MarkDeletedAsync set only Id, ApplicationId, IsDeleted and the audit
 * fields themselves.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.BaseService.Entities
{
    /// <summary>
    /// A contact ("partner"): a person or a company of one application. Each property is a column
    /// of res_partner, named in snake case.
    /// </summary>
    public class ResPartnerEntity : IEntity
    {
        /// <summary>
        /// SaveOneAsync treats an empty Id as a new partner and assigns a fresh Guid. Id is also
        /// the upsert's conflict key, so at most one row has a given id.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Overwritten from the call's applicationId on every save; all reads filter on it, and the
        /// upsert updates a row only when this value matches the stored one.
        /// </summary>
        public Guid ApplicationId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? Title { get; set; }
        public string? Function { get; set; }
        public string? Type { get; set; }
        public Guid? CompanyId { get; set; }
        public string? CompanyName { get; set; }
        public DateTime? Date { get; set; }
        public Guid? ParentId { get; set; }
        public string? ParentName { get; set; }
        public string? Ref { get; set; }
        public string? RefName { get; set; }
        public string? Tz { get; set; }
        public string? Lang { get; set; }
        public string? LanguageName { get; set; }
        public string? Vat { get; set; }
        public string? Website { get; set; }
        public string? Comment { get; set; }
        public decimal? CreditLimit { get; set; }
        public decimal? DebitLimit { get; set; }
        public string? Barcode { get; set; }
        public bool? Customer { get; set; }
        public bool? Supplier { get; set; }
        public bool? Employee { get; set; }
        public bool? IsCompany { get; set; }
        public Guid? IndustryId { get; set; }
        public int? Color { get; set; }
        public bool? PartnerShare { get; set; }
        public Guid? CommercialPartnerId { get; set; }
        public string? CommercialCompanyName { get; set; }
        public Guid? MessageMainAttachmentId { get; set; }
        public string? MessageMainAttachmentPath { get; set; }
        public int? MessageBounce { get; set; }
        public string? AdditionalInfo { get; set; }
        public string? PickingWarn { get; set; }
        public string? PickingWarnMsg { get; set; }
        public Guid? TeamId { get; set; }
        public DateTime? LastTimeEntriesChecked { get; set; }
        public string? InvoiceWarn { get; set; }
        public string? InvoiceWarnMsg { get; set; }
        public string? SaleWarn { get; set; }
        public string? SaleWarnMsg { get; set; }
        public string? PurchaseWarn { get; set; }
        public string? PurchaseWarnMsg { get; set; }
        public Guid? WebsiteId { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Fax { get; set; }
        public bool? IsSynchronized { get; set; }
        public Guid? CountryId { get; set; }
        public string? CountryCode { get; set; }
        public string? CountryName { get; set; }
        public Guid? StateId { get; set; }
        public string? Province { get; set; }
        public string? ProvinceName { get; set; }
        public string? District { get; set; }
        public string? DistrictName { get; set; }
        public string? Ward { get; set; }
        public string? WardName { get; set; }
        public string? Street { get; set; }
        /// <summary>
        /// Maps to "street2", since only capitals get an underscore.
        /// </summary>
        public string? Street2 { get; set; }
        public string? Zip { get; set; }
        public string? GeoLocation { get; set; }
        public string? GeoLocationImage { get; set; }
        /// <summary>
        /// Maps to "checkin_date", while CheckInAddress below maps to "check_in_address"; each
        /// column follows its property's own casing.
        /// </summary>
        public DateTime? CheckinDate { get; set; }
        public string? CheckInAddress { get; set; }
        public string? CheckInStatus { get; set; }
        public Guid? CheckInUserId { get; set; }
        public string? CheckInUsername { get; set; }
        public Guid? ConfirmUserId { get; set; }
        public string? ConfirmUsername { get; set; }
        public string? Keyword { get; set; }
        public int? Order { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// The repository's type handler stores this as JSON text and writes null as NULL.
        /// </summary>
        public List<MetadataContentObj>? MetadataContentObjs { get; set; }
        /// <summary>
        /// This is not nullable, so a partner built without it saves as false.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// MarkDeletedAsync sets this to true; once it is stored as true, no read of the repository
        /// returns the partner.
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Comes from the stored row when one is visible, and otherwise is the save time in UTC; a
        /// value set by the caller is not kept.
        /// </summary>
        public DateTime CreatedOnDate { get; set; }
        public Guid? CreatedByUserId { get; set; }
        /// <summary>
        /// Set to the UTC time and actor of every save and every delete.
        /// </summary>
        public DateTime LastModifiedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
    }
}
