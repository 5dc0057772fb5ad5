/*
 * Holds the enum add-in's ShowValues, OrderBy and NumericFormat settings in fields backed by the
 * "Reflector.EnumAddin" configuration section. Getters re-read a key from the section whenever it
 * is present and fall back to the default when the text is bad. Setters change only the fields,
 * and Save writes all three back as strings.
 */
using System;
using System.ComponentModel.Design;
using Reflector.PowerCommands.Configuration;

namespace Reflector.OpenWith {

	internal sealed class EnumAddinConfiguration : IAddinConfiguration {

		/// <summary>
		/// These static defaults are never assigned, so they hold false and the zero value of each
		/// enum.
		/// </summary>
		private static readonly bool DefaultShowValues;
		private IConfiguration configuration;
		private bool showValues = DefaultShowValues;
		private static readonly OrderType DefaultOrderType;
		private OrderType orderType = DefaultOrderType;
		private static readonly NumericFormat DefaultNumericFormat;
		private NumericFormat numericFormat = DefaultNumericFormat;

		public EnumAddinConfiguration(IServiceProvider serviceProvider) {
			IConfigurationManager service = (IConfigurationManager) serviceProvider.GetService(typeof(IConfigurationManager));
			this.configuration = service["Reflector.EnumAddin"];
		}

		public bool GetShowValues() {
			if (this.configuration.HasProperty("ShowValues")) {
				// Whenever the key exists, its stored text wins over a value given to
				// SetShowValues. Text that bool.TryParse rejects gives the default.
				if (!bool.TryParse(this.configuration.GetProperty("ShowValues", DefaultShowValues.ToString()).ToLower(), out this.showValues)) {
					this.showValues = DefaultShowValues;
				}
			}
			return this.showValues;
		}

		public void SetShowValues(bool value) {
			this.showValues = value;
		}

		public OrderType GetOrderType() {
			if (this.configuration.HasProperty("OrderBy")) {
				try {
					// Any parse failure, such as an unknown name, is caught and replaced by the
					// default.
					this.orderType = ParseOrderType(this.configuration.GetProperty("OrderBy", DefaultOrderType.ToString()));
				} catch {
					this.orderType = DefaultOrderType;
				}
			}
			return this.orderType;
		}

		public void SetOrderType(OrderType value) {
			this.orderType = value;
		}

		public NumericFormat GetNumericFormat() {
			if (this.configuration.HasProperty("NumericFormat")) {
				try {
					this.numericFormat = ParseNumericFormat(this.configuration.GetProperty("NumericFormat"));
				} catch {
					this.numericFormat = DefaultNumericFormat;
				}
			}
			return this.numericFormat;
		}
		
		public void SetNumericFormat(NumericFormat value) {
			this.numericFormat = value;
		}

		/// <summary>
		/// The int overloads cast without a range check, so a number with no named member still
		/// becomes an enum value.
		/// </summary>
		public static OrderType ParseOrderType(int value) {
			return (OrderType) value;
		}

		public static OrderType ParseOrderType(string value) {
			return (OrderType) Enum.Parse(typeof(OrderType), value, true);
		}

		public static NumericFormat ParseNumericFormat(int value) {
			return (NumericFormat) value;
		}

		public static NumericFormat ParseNumericFormat(string value) {
			return (NumericFormat) Enum.Parse(typeof(NumericFormat), value, true);
		}

		public void Save() {
			this.configuration.SetProperty("ShowValues", this.showValues.ToString());
			this.configuration.SetProperty("OrderBy", this.orderType.ToString());
			this.configuration.SetProperty("NumericFormat", this.numericFormat.ToString());
		}
	}
}
