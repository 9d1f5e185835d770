using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    using Exchange365WS;

    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var remoteAddress = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx");
            var basicHttpBinding = new BasicHttpBinding {Security = {Mode = BasicHttpSecurityMode.Transport, Transport = {ClientCredentialType = HttpClientCredentialType.Basic}}};
            var remoteEndpoint = new EndpointAddress(remoteAddress);
            var exchangeService = new ExchangeServicePortTypeClient(basicHttpBinding, remoteEndpoint);
            exchangeService.ClientCredentials.UserName.UserName = username;
            exchangeService.ClientCredentials.UserName.Password = password;

            var calendarView = new CalendarViewType {StartDate = from, EndDate = to, MaxEntriesReturned = 50, MaxEntriesReturnedSpecified = true};
            try
            {
                foreach (CalendarItemType calendarItem in GetCalendarItems(exchangeService, calendarView)) yield return calendarItem;
            }
            finally
            {
                // A faulted channel cannot be closed, only aborted.
                if (exchangeService.State == CommunicationState.Faulted) exchangeService.Abort();
                else exchangeService.Close();
            }
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient exchangeService, CalendarViewType calendarView)
        {
            var findItemType = new FindItemType
            {
                Traversal = ItemQueryTraversalType.Shallow,
                ParentFolderIds = new[] {new DistinguishedFolderIdType {Id = DistinguishedFolderIdNameType.calendar}},
                ItemShape = new ItemResponseShapeType {BaseShape = DefaultShapeNamesType.AllProperties},
                Item = calendarView
            };

            var response = exchangeService.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemType));
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
                throw new Exception(string.Format("Error while getting calendar items: {0} ({1}).", response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));

            var rootFolder = (ArrayOfRealItemsType) ((FindItemResponseMessageType) response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            if (rootFolder.Items == null)
                return new CalendarItemType[0];
            return rootFolder.Items.Cast<CalendarItemType>();
        }
    }
}
