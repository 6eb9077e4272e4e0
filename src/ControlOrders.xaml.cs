/*
 * Loads the account's orders through ApiHelper into a grid, filtered by the selected tab and a
 * free-text box. Each order is marked as expiring or not, and the expiring ones go to the main
 * window's notification items. Product definitions are fetched once and cached, while orders are
 * fetched again on every load. Tab or text changes refresh the grid's view, which re-runs
 * ordersFilter for every item. Opening an order hands its id and the cached definitions to the
 * main window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Threading.Tasks;
using lanvozo.api;

namespace lanvozo
{
    /// <summary>
    /// Interaction logic for ControlOrders.xaml
    /// </summary>
    public partial class ControlOrders : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// These values are compared with tabFilters.SelectedIndex, so they must follow the order
        /// of the tabs.
        /// </summary>
        private const int FILTER_ALL = 0;
        private const int FILTER_EXPIRING = 1;
        private const int FILTER_UNPAID = 2;
        private const int FILTER_ORDERED = 3;
        private const int FILTER_ACTIVE = 4;
        private const int FILTER_REISSUE = 5;

        public class OrderInfo
        {
            public int id { get; set; }
            public string domain { get; set; }
            public string issuer { get; set; }
            public string type { get; set; }
            public State state { get; set; }
            public bool reissuePending { get; set; }
            public DateTime? issued {get;set;}
            public DateTime? expires {get;set;}
            public DateTime? validFrom {get;set;}
            public DateTime? validTo {get;set;}
            public DateTime? certValidFrom {get;set;}
            public DateTime? certValidTo {get;set;}
            public bool isExpiring {get;set;}

            public OrderInfo(Json.Order order, ApiHelper.ProductDefinitions productDefinitions)
            {
                this.id = order.order_id;
                this.domain = order.domain;

                // If decodeProduct returns null, issuer and type stay null; the text filter
                // tolerates null fields.
                var product = productDefinitions.decodeProduct(order.product_code);
                if(product != null)
                {
                    this.issuer = product.issuer;
                    this.type = product.type;
                }

                this.state = new State(order);
                // Only an explicit true marks a reissue as pending.
                this.reissuePending = order.reissue_pending == true;
                // DateTime.Parse uses the current culture and throws on text it cannot parse,
                // which aborts building this order.
                if(order.inserted != null) this.issued = DateTime.Parse(order.inserted);
                if(order.expired != null) this.expires = DateTime.Parse(order.expired);
                if(order.published != null) this.validFrom = DateTime.Parse(order.published);
                if(order.expired != null) this.validTo = DateTime.Parse(order.expired);
                if(order.certificate_valid_from != null) this.certValidFrom = DateTime.Parse(order.certificate_valid_from);
                if(order.certificate_valid_till != null) this.certValidTo = DateTime.Parse(order.certificate_valid_till);

                // The order's expiry date is used when present, otherwise the certificate's end
                // date.
                var end = (this.expires != null ? this.expires : this.certValidTo);
                var remains = end != null ? end - DateTime.Now : null;

                // TimeSpan.Days truncates toward zero. An order ending in 29.9 days gives 29 and
                // counts as expiring; 30 days does not. An order ended 6.5 days ago gives -6 and
                // counts; one ended 7.5 days ago gives -7 and does not. Deleted orders and orders
                // with a child order never count.
                this.isExpiring = state.value != "deleted"
                               && remains != null
                               && (remains.Value.Days < 30 && remains.Value.Days > -7)
                               && !order.has_child;
            }
        }

        /// <summary>
        /// Bound by the grid; Clear and Add raise change notifications that update the view.
        /// </summary>
        public ObservableCollection<OrderInfo> _orders { get; set; } = new ObservableCollection<OrderInfo>();
        private MainWindow _mainWindow;
        /// <summary>
        /// Stays null until a fetch succeeds, so a failed fetch is retried on the next load.
        /// </summary>
        private ApiHelper.ProductDefinitions _productDefinitions = null;

        public ControlOrders(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;

            loadOrdersAsync();
        }

        /// <summary>
        /// Discards the Task so that callers do not have to await.
        /// </summary>
        public void reloadOrdersAsyncFireAndForget()
        {
            loadOrdersAsync();
        }

        private async Task loadOrdersAsync()
        {
            panelContent.Visibility = Visibility.Hidden;
            panelError.Visibility = Visibility.Hidden;
            panelLoading.Visibility = Visibility.Visible;

            // Notifications are cleared while loading; after a failed load they stay cleared.
            _mainWindow.setNotificationItems(null);

            if(_productDefinitions == null)
            {
                _productDefinitions = await ApiHelper.getProductDefinitionsAsync();
            }

            var jOrders = await ApiHelper.getOrdersAsync();

            // On failure only the error panel is shown, and _orders keeps its previous contents.
            if(_productDefinitions == null || jOrders == null)
            {
                panelLoading.Visibility = Visibility.Hidden;
                panelError.Visibility = Visibility.Visible;
                return;
            }

            _orders.Clear();
            foreach(var order in jOrders)
            {
                _orders.Add(new OrderInfo(order, _productDefinitions));
            }

            // Where is deferred, so the expiring set is evaluated against _orders whenever the
            // main window enumerates it.
            _mainWindow.setNotificationItems(this.getExpiringOrders());

            panelLoading.Visibility = Visibility.Hidden;
            panelContent.Visibility = Visibility.Visible;
        }

        private IEnumerable<OrderInfo> getExpiringOrders()
        {
            return _orders.Where(orderInfo => orderInfo.isExpiring);
        }

        private async void onClickReload(object sender, RoutedEventArgs e)
        {
            await loadOrdersAsync();
        }

        private void onClickDetail(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the order id as an int, or the cast throws.
            var orderId = (int)((Control)sender).Tag;
            showDetail(orderId);
        }

        private void onClickOrder(object sender, MouseButtonEventArgs e)
        {
            if(gridOrders.SelectedItem == null) return;

            var orderId = ((OrderInfo)gridOrders.SelectedItem).id;

            gridOrders.UnselectAll();
            showDetail(orderId);
        }

        private void showDetail(int orderId)
        {
            _mainWindow.showOrderDetail(orderId, _productDefinitions);
        }

        private void onSelectionChangedFilter(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            refreshOrderList();
        }

        private void refreshOrderList()
        {
            // Refresh re-evaluates ordersFilter for every item in the grid's default view.
            System.Windows.Data.CollectionViewSource.GetDefaultView(gridOrders.ItemsSource).Refresh();
        }

        /// <summary>
        /// An order passes when it matches the tab and at least one text field. With an empty
        /// filter text, IndexOf returns 0 for any non-null string, and id.ToString() is never null,
        /// so every tab match passes.
        /// </summary>
        private void ordersFilter(object sender, System.Windows.Data.FilterEventArgs e)
        {
            if (e.Item is OrderInfo orderInfo)
            {
                bool tabMatch = false;
                switch (tabFilters.SelectedIndex)
                {
                    case FILTER_ALL:
                        tabMatch = true;
                        break;
                    case FILTER_EXPIRING:
                        tabMatch = orderInfo.isExpiring;
                        break;
                    case FILTER_UNPAID:
                        // Any of these three payment states counts as unpaid.
                        tabMatch = orderInfo.state.value == "awaiting_payment"
                                || orderInfo.state.value == "payment_reminder_1"
                                || orderInfo.state.value == "payment_reminder_2";
                        break;
                    case FILTER_ORDERED:
                        tabMatch = orderInfo.state.value == "paid" || orderInfo.state.value == "requested";
                        break;
                    case FILTER_ACTIVE:
                        tabMatch = orderInfo.state.value == "published";
                        break;
                    case FILTER_REISSUE:
                        // A subset of the active tab: published orders with a pending reissue.
                        tabMatch = orderInfo.state.value == "published" && orderInfo.reissuePending;
                        break;
                }

                e.Accepted = tabMatch
                          && (IgnoreCaseContains(orderInfo.domain, editFilter.Text)
                           || IgnoreCaseContains(orderInfo.id.ToString(), editFilter.Text)
                           || IgnoreCaseContains(orderInfo.issuer, editFilter.Text)
                           || IgnoreCaseContains(orderInfo.type, editFilter.Text));
            }
        }

        private void onFilterChanged(object sender, TextChangedEventArgs e)
        {
            refreshOrderList();
        }

        public static bool IgnoreCaseContains(string source, string toCheck)
        {
            // A null source makes the lifted comparison false. For example, "Example.COM" with
            // "example" gives 0, which is true.
            return source?.IndexOf(toCheck, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
