/*
 * Gives a definition to every rating-model type that other classes name but whose members no code
 * here reads, so those models compile and their properties of these types can stay declared. Each
 * class has only the implicit public parameterless constructor, so reflection-based builders can
 * create one. An instance never holds data. Giving one of these classes properties is the only way
 * to make that part of a response readable. The classes are grouped by the model that refers to
 * them and do not refer to one another.
 */
namespace Brirero.Parcel.UPSLib.Rating
{
    // The classes the Rating models reference and nobody else defines. Nothing reads a member of
    // them, so each is an empty class; JSON members that arrive for them are ignored.

    // Referenced by Shipment_Package and Package_PackageServiceOptions (Generated.cs).
    public class PackageServiceOptions_AccessPointCOD
    {
    }

    public class PackageServiceOptions_COD
    {
    }

    public class PackageServiceOptions_DeclaredValue
    {
    }

    public class PackageServiceOptions_DeliveryConfirmation
    {
    }

    public class PackageServiceOptions_DryIce
    {
    }

    public class PackageServiceOptions_HazMat
    {
    }

    public class PackageServiceOptions_Insurance
    {
    }

    public class PackageServiceOptions_ShipperDeclaredValue
    {
    }

    /// <summary>
    /// From here on the names carry the Package_ prefix instead of PackageServiceOptions_, but they
    /// stay in the same group.
    /// </summary>
    public class Package_Commodity
    {
    }

    public class Package_DimWeight
    {
    }

    public class Package_Dimensions
    {
    }

    public class Package_PackageWeight
    {
    }

    public class Package_PackagingType
    {
    }

    public class Package_SimpleRate
    {
    }

    public class Package_UPSPremier
    {
    }

    // Referenced by RateRequest_Shipment.
    public class Shipment_AlternateDeliveryAddress
    {
    }

    /// <summary>
    /// A present element and an absent one differ only in whether the referring property holds an
    /// instance, since there is nothing inside to compare.
    /// </summary>
    public class Shipment_DeliveryTimeInformation
    {
    }

    public class Shipment_FRSPaymentInformation
    {
    }

    public class Shipment_FreightShipmentInformation
    {
    }

    public class Shipment_InvoiceLineTotal
    {
    }

    public class Shipment_PaymentDetails
    {
    }

    public class Shipment_PromotionalDiscountInformation
    {
    }

    public class Shipment_Service
    {
    }

    public class Shipment_ShipFrom
    {
    }

    public class Shipment_ShipTo
    {
    }

    public class Shipment_ShipmentIndicationType
    {
    }

    public class Shipment_ShipmentTotalWeight
    {
    }

    public class Shipment_Shipper
    {
    }

    // Referenced by RatedShipment_RatedPackage.
    public class RatedPackage_Accessorial
    {
    }

    /// <summary>
    /// Charges, weights and modifiers of a rated package cannot be read through these types until
    /// they get members of their own.
    /// </summary>
    public class RatedPackage_BaseServiceCharge
    {
    }

    public class RatedPackage_BillingWeight
    {
    }

    public class RatedPackage_ItemizedCharges
    {
    }

    public class RatedPackage_NegotiatedCharges
    {
    }

    public class RatedPackage_RateModifier
    {
    }

    public class RatedPackage_ServiceOptionsCharges
    {
    }

    public class RatedPackage_SimpleRate
    {
    }

    public class RatedPackage_TotalCharges
    {
    }

    public class RatedPackage_TransportationCharges
    {
    }

    // Referenced by Shipment_ShipmentServiceOptions (RatingService.Generated_CSharp.cs).
    public class ShipmentServiceOptions_AccessPointCOD
    {
    }

    /// <summary>
    /// The COD, delivery confirmation and access point COD names repeat the package-level ones
    /// above as separate classes, so a value of one cannot be assigned to the other.
    /// </summary>
    public class ShipmentServiceOptions_COD
    {
    }

    public class ShipmentServiceOptions_DeliveryConfirmation
    {
    }

    public class ShipmentServiceOptions_DeliveryOptions
    {
    }

    public class ShipmentServiceOptions_ImportControl
    {
    }

    public class ShipmentServiceOptions_PickupOptions
    {
    }

    public class ShipmentServiceOptions_ReturnService
    {
    }

    // Referenced by TimeInTransit_ServiceSummary.
    public class ServiceSummary_EstimatedArrival
    {
    }

    public class ServiceSummary_Service
    {
    }
}
