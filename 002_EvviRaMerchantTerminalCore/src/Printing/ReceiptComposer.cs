/*
 * Builds printable receipt documents as ordered lists of text, ticket and cut blocks: a fixed test
 * page for a given paper width, and an order receipt assembled from a MerchantOrder. Takeout
 * orders first have their amounts checked for sign and for adding up to the total, and a failure
 * raises InvalidReceiptException with a code and the order id. Every text block goes through
 * AddText, which clips its text. Customer names and delivery addresses are masked before they are
 * printed, and each document ends with a cut block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Runtime;

namespace EvviRa.MerchantTerminal.Printing
{
    public static class ReceiptComposer
    {
        /// <summary>
        /// Returns a fixed sample page with centered headings, the given width in millimetres and
        /// the current UTC instant formatted by BusinessTime, followed by a separator and a cut.
        /// The width is only printed here and is not checked against the supported sizes.
        /// </summary>
        public static OrderReceiptDocument TestDocument(int paperWidthMm)
        {
            return new OrderReceiptDocument
            {
                Version = 1,
                Blocks = new List<OrderReceiptBlock>
                {
                    new OrderReceiptBlock { Kind = "text", Text = "好邻生活", Align = "center", Bold = true, DoubleHeight = true },
                    new OrderReceiptBlock { Kind = "text", Text = "打印测试", Align = "center", Bold = true },
                    new OrderReceiptBlock { Kind = "text", Text = "纸宽：" + paperWidthMm.ToString() + " mm" },
                    new OrderReceiptBlock { Kind = "text", Text = BusinessTime.FormatInstant(DateTimeOffset.UtcNow.ToString("O"), "yyyy-MM-dd HH:mm:ss") },
                    new OrderReceiptBlock { Kind = "text", Text = "--------------------------------" },
                    new OrderReceiptBlock { Kind = "text", Text = "如内容完整且未被截断，打印设置可用。" },
                    new OrderReceiptBlock { Kind = "cut" }
                }
            };
        }

        /// <summary>
        /// Blocks are added in print order: heading, order details, items, notes, amounts,
        /// customer, address, ticket, paper feed and cut. Optional fee and discount lines appear
        /// only when their amount is above zero.
        /// </summary>
        public static OrderReceiptDocument OrderDocument(MerchantOrder order)
        {
            if (order == null || order.Id <= 0) throw new ArgumentException("Order is invalid.", "order");
            // Only takeout orders, matched case-sensitively, get the amount check. Other order
            // types print their amounts as stored.
            if (string.Equals(order.OrderType, "takeout", StringComparison.Ordinal)) ValidateOriginalTakeoutAmounts(order);
            List<OrderReceiptBlock> blocks = new List<OrderReceiptBlock>();
            // With a pickup code, the heading reads the code followed by '#'. Bold, centered and
            // double height together make the layout treat this line as a large heading at normal
            // line height.
            AddText(blocks, string.IsNullOrWhiteSpace(order.PickupCode) ? "好邻生活订单" : order.PickupCode + "# 好邻生活", "center", true, true, false);
            AddText(blocks, "订单号：" + Display(order.OrderNo, order.Id.ToString(CultureInfo.InvariantCulture)), null, true, false, false);
            AddText(blocks, "下单时间：" + BusinessTime.FormatInstant(order.CreatedAt, "yyyy-MM-dd HH:mm"), null, false, false, true);
            AddText(blocks, "类型：" + OrderTypeLabel(order.OrderType), null, false, false, false);
            AddText(blocks, "--------------------------------", null, false, false, false);
            foreach (MerchantOrderItem item in order.Items ?? new List<MerchantOrderItem>())
            {
                if (item == null) continue;
                // A non-zero stored subtotal is used as it is; otherwise the line total is price
                // times quantity, with quantity floored at zero. Example: Subtotal 0, UnitPrice
                // 1250 and Quantity 2 give 2500 fen, printed as ¥25.00.
                long line = item.Subtotal != 0 ? item.Subtotal : item.UnitPrice * Math.Max(0, item.Quantity);
                AddText(blocks, Display(item.Name, "商品") + " x" + Math.Max(0, item.Quantity).ToString(CultureInfo.InvariantCulture) + "  " + Money(line), null, true, true, false);
                if (!string.IsNullOrWhiteSpace(item.SpecsText)) AddText(blocks, "  " + item.SpecsText.Trim(), null, false, true, false);
            }
            if (!string.IsNullOrWhiteSpace(order.Notes)) AddText(blocks, "备注：" + order.Notes.Trim(), null, true, true, false);
            AddText(blocks, "--------------------------------", null, false, false, false);
            AddText(blocks, "菜品小计：" + Money(order.Subtotal), null, false, false, false);
            if (order.PackagingFee > 0) AddText(blocks, "包装费：" + Money(order.PackagingFee), null, false, false, false);
            if (order.DiscountAmount > 0) AddText(blocks, "商户优惠：-" + Money(order.DiscountAmount), null, false, false, false);
            if (order.VoucherAmount > 0) AddText(blocks, "券抵扣：-" + Money(order.VoucherAmount), null, false, false, false);
            if (order.DeliveryFee > 0) AddText(blocks, "配送费：" + Money(order.DeliveryFee), null, false, false, false);
            if (order.DeliveryFeeDiscount > 0) AddText(blocks, "配送费优惠：-" + Money(order.DeliveryFeeDiscount), null, false, false, false);
            AddText(blocks, "合计：" + Money(order.TotalAmount), null, true, true, false);
            Contact customer = order.CustomerContact;
            string customerName = customer == null ? string.Empty : MaskCustomerName(customer.Name);
            if (!string.IsNullOrWhiteSpace(customerName)) AddText(blocks, "顾客：" + customerName, null, false, false, false);
            // The policy chooses the address text from the stored text and its verified flag. When
            // it returns the fixed placeholder compared below, no address line is printed;
            // otherwise the text is masked first.
            string address = LocalAddressDisplayPolicy.ForDisplay(order.DeliveryAddressDisplay, order.DeliveryAddressDisplayVerified);
            if (!string.Equals(address, "地址待同步", StringComparison.Ordinal)) AddText(blocks, "地址：" + MaskDeliveryAddress(address), null, false, false, false);
            // The ticket block carries the order number, or the id when the number is blank, plus
            // the trimmed pickup code as alternate text. The layout engine prints the pickup code
            // instead of the number when one is present.
            blocks.Add(new OrderReceiptBlock { Kind = "ticket", Text = Display(order.OrderNo, order.Id.ToString(CultureInfo.InvariantCulture)), AlternateText = string.IsNullOrWhiteSpace(order.PickupCode) ? null : order.PickupCode.Trim() });
            // Three newlines wrap into four empty lines, which feed paper before the cut.
            AddText(blocks, "\n\n\n", null, false, false, false);
            blocks.Add(new OrderReceiptBlock { Kind = "cut" });
            return new OrderReceiptDocument { Version = 1, Blocks = blocks };
        }

        /// <summary>
        /// Clipping to 1000 UTF-16 units keeps each text block under the 4096-byte limit that
        /// Validate enforces, because one unit encodes to at most three UTF-8 bytes (1000 × 3 =
        /// 3000).
        /// </summary>
        private static void AddText(ICollection<OrderReceiptBlock> blocks, string text, string align, bool bold, bool doubleHeight, bool small) { blocks.Add(new OrderReceiptBlock { Kind = "text", Text = Bound(text, 1000), Align = align, Bold = bold, DoubleHeight = doubleHeight, Small = small }); }

        /// <summary>
        /// Rejects any negative source amount. It then requires subtotal + packaging + delivery −
        /// discount − voucher − delivery discount to equal the total. Example: 3000 + 200 + 500 −
        /// 300 − 0 − 100 = 3300.
        /// </summary>
        private static void ValidateOriginalTakeoutAmounts(MerchantOrder order)
        {
            RequireNonNegative(order.Subtotal, "subtotal", order.Id);
            RequireNonNegative(order.PackagingFee, "packaging_fee", order.Id);
            RequireNonNegative(order.DeliveryFee, "delivery_fee", order.Id);
            RequireNonNegative(order.DiscountAmount, "discount_amount", order.Id);
            RequireNonNegative(order.VoucherAmount, "voucher_amount", order.Id);
            RequireNonNegative(order.DeliveryFeeDiscount, "delivery_fee_discount", order.Id);
            RequireNonNegative(order.TotalAmount, "total_amount", order.Id);
            long expected;
            try
            {
                // checked turns a long overflow into an exception, which is rethrown with its own
                // code instead of wrapping around to a wrong sum.
                expected = checked(order.Subtotal + order.PackagingFee + order.DeliveryFee - order.DiscountAmount - order.VoucherAmount - order.DeliveryFeeDiscount);
            }
            catch (OverflowException exception)
            {
                throw new InvalidReceiptException("Original order amounts overflow.", "order_receipt_original_amount_overflow", exception, order.Id);
            }
            if (expected != order.TotalAmount) throw new InvalidReceiptException("Original order total does not conserve its sources.", "order_receipt_original_total_mismatch", null, order.Id);
        }

        /// <summary>
        /// The field name is appended to the code, so a negative voucher amount yields
        /// order_receipt_negative_voucher_amount.
        /// </summary>
        private static void RequireNonNegative(long amount, string field, long orderId)
        {
            if (amount < 0) throw new InvalidReceiptException("Original order amount is negative.", "order_receipt_negative_" + field, null, orderId);
        }
        private static string Display(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim(); }
        /// <summary>
        /// Amounts are integer fen, and dividing by 100m keeps the decimals exact. Example: 2500
        /// gives ¥25.00 and 5 gives ¥0.05, always with an invariant decimal point.
        /// </summary>
        private static string Money(long fen) { return "¥" + (fen / 100m).ToString("0.00", CultureInfo.InvariantCulture); }
        private static string OrderTypeLabel(string orderType)
        {
            switch (orderType)
            {
                case "takeout": return "外卖";
                case "takeaway": return "自取";
                case "dine_in": return "堂食";
                case "reservation": return "预订";
                default: return Display(orderType, "订单");
            }
        }
        /// <summary>
        /// Keeps the first character and replaces the rest with stars, so "Alice" becomes "A****"
        /// and a single character becomes "*". A blank name becomes empty, so no customer line is
        /// printed.
        /// </summary>
        private static string MaskCustomerName(string value)
        {
            string trimmed = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (trimmed.Length > 1) return trimmed.Substring(0, 1) + new string('*', trimmed.Length - 1);
            return trimmed.Length == 0 ? string.Empty : "*";
        }
        /// <summary>
        /// Keeps the first six characters and stars the rest, so "Room 12" becomes "Room 1*". An
        /// address of six characters or fewer is starred completely.
        /// </summary>
        private static string MaskDeliveryAddress(string value)
        {
            string trimmed = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (trimmed.Length > 6) return trimmed.Substring(0, 6) + new string('*', trimmed.Length - 6);
            return new string('*', trimmed.Length);
        }
        /// <summary>
        /// Null becomes empty, so every text block gets a non-null Text.
        /// </summary>
        private static string Bound(string value, int maximumCharacters) { value = value ?? string.Empty; return value.Length <= maximumCharacters ? value : value.Substring(0, maximumCharacters); }
    }
}
