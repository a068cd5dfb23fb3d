/*
 * Fetches appointments from an Exchange Web Services calendar over SOAP with Basic authentication.
 * GetCalendarItems builds a transport-secured binding, the endpoint and a client with credentials,
 * then defines a date-window view capped at 10 entries. It hands both to FindCalendarItems, which
 * sends a shallow FindItem against the calendar folder and turns a non-success reply into an
 * exception. The client is closed after a successful call and aborted when anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

/// <summary>
/// Client proxy for the Exchange 365 Calendar web service.
/// </summary>
public class ExchangeCalendarService
{
    /// <summary>The setting (an environment variable) that holds the service's address.</summary>
    public const string AddressSetting = "EXCHANGE_EWS_ADDRESS";

    /// <summary>
    /// Retrieves one batch of calendar appointments.
    /// </summary>
    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        var binding = new BasicHttpBinding();
        // Transport mode needs an https address, and the Basic credentials travel in HTTP headers
        // protected by TLS.
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

        // When the environment variable is unset, a built-in default address is used instead.
        var address = new EndpointAddress(new Uri(Environment.GetEnvironmentVariable(AddressSetting) ?? "https://live.ews.cyvetor.net/exchange.asmx"));
        
        var client = new ExchangeServicePortTypeClient(binding, address);
        client.ClientCredentials.UserName.UserName = username;
        client.ClientCredentials.UserName.Password = password;
        
        var calendarView = new CalendarViewType
        {
            StartDate=from,
            EndDate = to, 
            MaxEntriesReturned = 10,
            MaxEntriesReturnedSpecified = true
        };

        try
        {
            var items = FindCalendarItems(client, calendarView);
            client.Close();
            return items;
        }
        catch
        {
            // Abort is used here instead of Close, because Close on a faulted channel can throw
            // itself and hide the original exception; the bare throw then rethrows that exception
            // unchanged.
            client.Abort();
            throw;
        }
    }

    private static IEnumerable<CalendarItemType> FindCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
    {
        var findItemRequest = new FindItemType();
        findItemRequest.Traversal = ItemQueryTraversalType.Shallow;
        findItemRequest.ParentFolderIds = new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() };
        (findItemRequest.ParentFolderIds[0] as DistinguishedFolderIdType).Id = DistinguishedFolderIdNameType.calendar;

        var itemResponseShape = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.Default };
        findItemRequest.ItemShape = itemResponseShape;
        findItemRequest.Item = calendarView;
        var findItemResponse = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemRequest));

        // Only the first response message is checked, since the request names a single folder.
        if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
        {
            throw new Exception(string.Format("{0}: {1}", findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText));
        }

        var items = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
        // An empty window can leave Items null, so an empty array is returned instead.
        if (items.Items is null)
            return new CalendarItemType[0];

        return items.Items.Cast<CalendarItemType>();
    }
}
