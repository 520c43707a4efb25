namespace Clients.Ixtano.Interfaces
{
    using Models;
    using System;
    using System.Collections.Generic;

    public interface IIxtanoConfig
    {
        string MenuUrl { get; }
        string MenuToken { get; }
        string OrganizationUrl { get; }
        string OrganizationToken { get; }
    }

    public interface IMenuItemsClient
    {
        /// <summary>The menu's products; empty when it cannot be had.</summary>
        IReadOnlyList<ProductDto> GetMenuItems();

        /// <summary>The product with that id; null when it is not on the menu.</summary>
        ProductDto GetProduct(Guid productId);
    }

    public interface IOrganizationClient
    {
        /// <summary>All organizations; empty when they cannot be had.</summary>
        IReadOnlyList<OrganizationDto> GetOrganizations();

        /// <summary>The organization serving that host terminal; null when none does.</summary>
        OrganizationDto GetOrganization(string terminalId);
    }
}
