/*
 * Declares a service class visible only inside its assembly, with no fields and no methods beyond
 * construction.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders.OrderItems;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using LormeDor.Front.SevenRooms.DataModels;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using LormeDor.Front.SevenRooms;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Front.SevenRooms.Services
{
    class OrderService
    {
        /// <summary>
        /// Takes no arguments and runs no code.
        /// </summary>
        public OrderService()
        {
        }
    }
}
