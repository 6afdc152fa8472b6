/*
 * Stand-in of the host's plug-in API (Resto.Front.Api): the data the host hands to a plug-in.
 * Orders, payments and the rest are read-only views; the host stand-in implements them.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        bool Deleted { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType
    {
        Dish,
        Combo
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        ProductType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum FiscalPaymentTypeGroup
    {
        Cash
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface IRestaurant
    {
        ICurrency Currency { get; }
    }

    public interface ICurrency
    {
        decimal MinimumDenomination { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public class PhoneInputDialogResult
    {
        public PhoneInputDialogResult(string phoneNumber)
        {
            PhoneNumber = phoneNumber;
        }

        public string PhoneNumber { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}
