/*
 * Turns a partner record into a search document by overriding the hooks of the default converter
 * for partner entities. Each override first awaits the base implementation and then adds
 * partner-specific content on top of what the base produced. The content covers a one-line
 * description, a space-separated keyword string built from many text fields, metadata copied from
 * the partner's metadata items, and a large property dictionary keyed by fixed field names.
 * Dictionary and metadata entries all go through TryAddProps.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IndexedBaseContact.Business.Converters
{
    /// <summary>
    /// Registered both as the default converter subclass and as the partner-typed
    /// ISearchDocumentConverter, so callers resolving either get this partner-specific behaviour.
    /// </summary>
    public class ResPartnerSearchDocumentConverter : DefaultSearchDocumentConverter<ResPartnerEntity>,
        ISearchDocumentConverter<ResPartnerEntity>
    {
        /// <summary>
        /// Takes no state of its own; the builder and getter are handed to the base class, which
        /// holds them.
        /// </summary>
        public ResPartnerSearchDocumentConverter(
            ISearchDocumentBuilder<ResPartnerEntity> searchDocumentBuilder,
            ISearchObjectGetterService<ResPartnerEntity> searchObjectGetterService) : base(searchDocumentBuilder,
                searchObjectGetterService)
        {
        }

        /// <summary>
        /// Keeps whatever the base sets and then overwrites Description with a fixed readable
        /// summary of the partner.
        /// </summary>
        protected override async Task AddDocumentInfo(SearchDocumentResponseModel document,
            ResPartnerEntity entity)
        {
            await base.AddDocumentInfo(document, entity);
            // Null properties interpolate as empty text, so separators stay in place. With
            // DisplayName "Ann", Code "C01" and the rest null, the result is "Ann - C01, , , .".
            document.Description = $"{entity.DisplayName} - {entity.Code}, {entity.CompanyName}, {entity.Email}, {entity.PhoneNumber}.";
        }

        /// <summary>
        /// Only awaits the base implementation, so the original payload for partners is built the
        /// same way as for any other entity type.
        /// </summary>
        protected override async Task BuildOriginal(SearchDocumentResponseModel document,
            ResPartnerEntity item)
        {
            await base.BuildOriginal(document, item);
        }

        /// <summary>
        /// Extends the base keyword text with partner fields so that a free-text search can match
        /// any of them.
        /// </summary>
        protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document,
            ResPartnerEntity entity)
        {
            // The base keyword comes first and the partner fields are appended after it without
            // reordering.
            var keyword = await base.BuildSearchKeyword(document, entity);
            var builder = new StringBuilder();

            // Every value is prefixed with a single space. A null field still contributes that
            // space, because " " + null is " ". Code alone goes through Utils.ConvertToUrl here;
            // the other fields are appended as they are stored.
            builder.Append(" " + Utils.ConvertToUrl(entity.Code));
            builder.Append(" " + entity.Name);
            builder.Append(" " + entity.DisplayName);
            builder.Append(" " + entity.Title);
            builder.Append(" " + entity.Function);
            builder.Append(" " + entity.ParentName);
            builder.Append(" " + entity.RefName);
            builder.Append(" " + entity.Website);
            builder.Append(" " + entity.Comment);
            builder.Append(" " + entity.Email);
            builder.Append(" " + entity.Mobile);
            builder.Append(" " + entity.PhoneNumber);
            builder.Append(" " + entity.Fax);
            builder.Append(" " + entity.CommercialCompanyName);
            builder.Append(" " + entity.AdditionalInfo);
            builder.Append(" " + entity.CountryCode);
            builder.Append(" " + entity.CountryName);
            builder.Append(" " + entity.Province);
            builder.Append(" " + entity.ProvinceName);
            builder.Append(" " + entity.District);
            builder.Append(" " + entity.DistrictName);
            builder.Append(" " + entity.Ward);
            builder.Append(" " + entity.WardName);
            builder.Append(" " + entity.Province);
            builder.Append(" " + entity.ProvinceName);
            builder.Append(" " + entity.Street);
            builder.Append(" " + entity.Street2);
            builder.Append(" " + entity.Zip);
            builder.Append(" " + entity.Keyword);

            // No separator is inserted beyond each part's leading space. A base keyword "abc"
            // followed by a Code part " c01" gives "abc c01...".
            return keyword + builder.ToString();
        }

        /// <summary>
        /// Copies each metadata item on the partner into document.Metadata, keyed by its field
        /// name, after the base metadata is in place.
        /// </summary>
        protected override async Task BuildMetadataContent(SearchDocumentResponseModel document,
            ResPartnerEntity resPartnerEntity)
        {
            await base.BuildMetadataContent(document, resPartnerEntity);
            var metadataContentObjs = resPartnerEntity.MetadataContentObjs;
            // A null or empty list leaves the document with only the base metadata.
            if (metadataContentObjs == null || !metadataContentObjs.Any()) return;
            {
                foreach (var item in metadataContentObjs)
                {
                    // Items are added in list order. What happens when a field name repeats
                    // depends on TryAddProps.
                    TryAddProps(document.Metadata, item.FieldName, item.FieldValues);
                }
            }
        }

        /// <summary>
        /// Fills document.AdditionProperties with one entry per partner field, each under a literal
        /// string key. The key names are the names stored in the index, so renaming one changes
        /// what any filter or sort on it must use. Values keep their own types, such as ids,
        /// booleans, numbers and dates. Code and NameLowercase are the only values reshaped before
        /// storing.
        /// </summary>
        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document,
            ResPartnerEntity entity)
        {
            await base.BuildAdditionProperties(document, entity);
            var dict = document.AdditionProperties;
            var key = "Code";
            // Code is run through Utils.ConvertToUrl and then lowercased, so the stored value is
            // the converted code in lower case rather than the raw code.
            TryAddProps(dict, key, Utils.ConvertToUrl(entity.Code).ToLower());
            key = "Type";
            TryAddProps(dict, key, entity.Type);
            key = "Name";
            TryAddProps(dict, key, entity.Name);
            key = "CompanyId";
            // Reference fields such as CompanyId, ParentId and IndustryId are stored alongside
            // their readable names where the entity has them, so results can be filtered by id and
            // shown by name.
            TryAddProps(dict, key, entity.CompanyId);
            key = "Date";
            TryAddProps(dict, key, entity.Date);
            key = "DisplayName";
            TryAddProps(dict, key, entity.DisplayName);
            key = "Title";
            TryAddProps(dict, key, entity.Title);

            key = "ParentId";
            TryAddProps(dict, key, entity.ParentId);
            key = "ParentName";
            TryAddProps(dict, key, entity.ParentName);
            key = "Ref";
            TryAddProps(dict, key, entity.Ref);
            key = "RefName";
            TryAddProps(dict, key, entity.RefName);
            key = "Tz";
            TryAddProps(dict, key, entity.Tz);
            key = "Lang";
            TryAddProps(dict, key, entity.Lang);
            key = "LanguageName";
            TryAddProps(dict, key, entity.LanguageName);
            key = "Vat";
            TryAddProps(dict, key, entity.Vat);
            key = "Website";
            TryAddProps(dict, key, entity.Website);
            key = "Comment";
            TryAddProps(dict, key, entity.Comment);
            key = "CreditLimit";
            TryAddProps(dict, key, entity.CreditLimit);
            key = "Barcode";
            TryAddProps(dict, key, entity.Barcode);
            key = "Customer";
            TryAddProps(dict, key, entity.Customer);
            key = "Supplier";
            TryAddProps(dict, key, entity.Supplier);
            key = "Employee";
            TryAddProps(dict, key, entity.Employee);
            key = "Function";
            TryAddProps(dict, key, entity.Function);
            key = "Email";
            TryAddProps(dict, key, entity.Email);
            key = "Mobile";
            TryAddProps(dict, key, entity.Mobile);
            key = "IsCompany";
            // Customer, Supplier, Employee and IsCompany are stored as separate flags copied from
            // the entity, not combined into a single role value.
            TryAddProps(dict, key, entity.IsCompany);
            key = "IndustryId";
            TryAddProps(dict, key, entity.IndustryId);
            key = "Color";
            TryAddProps(dict, key, entity.Color);

            key = "PartnerShare";
            TryAddProps(dict, key, entity.PartnerShare);
            key = "CommercialPartnerId";
            TryAddProps(dict, key, entity.CommercialPartnerId);
            key = "CommercialCompanyName";
            TryAddProps(dict, key, entity.CommercialCompanyName);
            key = "CompanyName";
            TryAddProps(dict, key, entity.CompanyName);
            key = "MessageMainAttachmentId";
            TryAddProps(dict, key, entity.MessageMainAttachmentId);

            key = "MessageBounce";
            TryAddProps(dict, key, entity.MessageBounce);
            key = "AdditionalInfo";
            TryAddProps(dict, key, entity.AdditionalInfo);

            key = "PickingWarn";
            TryAddProps(dict, key, entity.PickingWarn);
            key = "PickingWarnMsg";
            TryAddProps(dict, key, entity.PickingWarnMsg);

            key = "TeamId";
            TryAddProps(dict, key, entity.TeamId);

            key = "DebitLimit";
            TryAddProps(dict, key, entity.DebitLimit);
            key = "LastTimeEntriesChecked";
            TryAddProps(dict, key, entity.LastTimeEntriesChecked);
            key = "InvoiceWarn";
            TryAddProps(dict, key, entity.InvoiceWarn);
            key = "InvoiceWarnMsg";
            TryAddProps(dict, key, entity.InvoiceWarnMsg);
            key = "SaleWarn";
            TryAddProps(dict, key, entity.SaleWarn);
            key = "SaleWarnMsg";
            TryAddProps(dict, key, entity.SaleWarnMsg);
            key = "PurchaseWarn";
            TryAddProps(dict, key, entity.PurchaseWarn);
            key = "PurchaseWarnMsg";
            TryAddProps(dict, key, entity.PurchaseWarnMsg);

            key = "WebsiteId";
            TryAddProps(dict, key, entity.WebsiteId);
            key = "PhoneNumber";
            TryAddProps(dict, key, entity.PhoneNumber);
            key = "Fax";
            TryAddProps(dict, key, entity.Fax);
            key = "IsSynchronized";
            TryAddProps(dict, key, entity.IsSynchronized);
            key = "CountryId";
            TryAddProps(dict, key, entity.CountryId);
            key = "CountryCode";
            TryAddProps(dict, key, entity.CountryCode);
            key = "CountryName";
            TryAddProps(dict, key, entity.CountryName);
            key = "StateId";
            TryAddProps(dict, key, entity.StateId);

            // The address is stored from province down to street, with both the code and the name
            // at each level, matching the fields added to the keyword text.
            key = "Province";
            TryAddProps(dict, key, entity.Province);
            key = "ProvinceName";
            TryAddProps(dict, key, entity.ProvinceName);
            key = "District";
            TryAddProps(dict, key, entity.District);
            key = "DistrictName";
            TryAddProps(dict, key, entity.DistrictName);
            key = "Ward";
            TryAddProps(dict, key, entity.Ward);
            key = "WardName";
            TryAddProps(dict, key, entity.WardName);
            key = "Street";
            TryAddProps(dict, key, entity.Street);
            key = "Street2";
            TryAddProps(dict, key, entity.Street2);
            key = "Zip";
            TryAddProps(dict, key, entity.Zip);

            key = "Zip";
            TryAddProps(dict, key, entity.Zip);
            key = "GeoLocation";
            TryAddProps(dict, key, entity.GeoLocation);
            key = "GeoLocationImage";
            TryAddProps(dict, key, entity.GeoLocationImage);
            key = "CheckinDate";
            TryAddProps(dict, key, entity.CheckinDate);
            key = "CheckInAddress";
            TryAddProps(dict, key, entity.CheckInAddress);
            key = "CheckInStatus";
            TryAddProps(dict, key, entity.CheckInStatus);
            key = "CheckInUserId";
            TryAddProps(dict, key, entity.CheckInUserId);
            key = "CheckInUsername";
            TryAddProps(dict, key, entity.CheckInUsername);
            key = "ConfirmUserId";
            TryAddProps(dict, key, entity.ConfirmUserId);
            key = "ConfirmUsername";
            TryAddProps(dict, key, entity.ConfirmUsername);
            key = "Keyword";
            TryAddProps(dict, key, entity.Keyword);
            key = "Order";
            TryAddProps(dict, key, entity.Order);
            key = "Description";
            TryAddProps(dict, key, entity.Description);
            key = "NameLowercase";
            // Lowercasing and trimming lets filters on this key ignore case and stray spaces, so
            // "  Acme Ltd " is stored as "acme ltd". A partner without a name gets no entry.
            TryAddProps(dict, key, entity.Name?.ToLower().Trim());
            // IsPublish and IsSearchable are both taken from IsActive, so an inactive partner has
            // both flags set the same way.
            key = "IsPublish";
            TryAddProps(dict, key, entity.IsActive);
            key = "IsSearchable";
            TryAddProps(dict, key, entity.IsActive);
            key = "IsDeleted";
            // IsDeleted is copied directly from the entity with no derivation.
            TryAddProps(dict, key, entity.IsDeleted);
        }
    }
}
