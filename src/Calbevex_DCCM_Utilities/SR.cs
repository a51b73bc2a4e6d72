#region namespace

using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

#endregion

namespace Calbevex.DCCM.Utilities
{
	/// <summary>
	/// A helper class to get the localized string corresponding to stringID
	/// </summary>
	internal class SR
	{
		#region init

		/// <summary>
		/// Static constructor
		/// </summary>
		static SR()
		{
			// Only the executing assembly is searched, and the first type whose full name ends in
			// "Strings" becomes the resource base name. GetTypes has no defined order, so a second
			// such type makes the choice unpredictable.
			Assembly asm = Assembly.GetExecutingAssembly();
			var types = asm.GetTypes();
			foreach (Type t in types)
			{
				if (t.FullName.EndsWith("Strings"))
				{
					ResourceManager = new ResourceManager(t.FullName, asm);
					return;
				}
			}

			// Thrown from a static constructor, this surfaces as a TypeInitializationException,
			// and every later use of SR fails the same way.
			throw new Exception("No Resource found with Strings");
		}

		/// <summary>
		/// gets the resource string associated with stringID
		/// </summary>
		/// <param name="stringID">The id of the string</param>
		/// <returns>The localized string</returns>
		public static string GetString(string stringID)
		{
			// Lookups follow the calling thread's UI culture, with ResourceManager falling back to
			// the neutral resources.
			CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
			string str = ResourceManager.GetString(stringID, ci);

			// A missing or empty entry is only logged. The null or empty value is still returned,
			// so callers must cope with it.
			if (string.IsNullOrEmpty(str))
			{
				Log.WriteError(string.Format("Missing string resource: {0}.\nAssembly: {1}.", stringID, Assembly.GetExecutingAssembly().FullName));
			}

			return str;
		}

		/// <summary>
		/// Resource manager associated with this class.
		/// </summary>
		private static ResourceManager ResourceManager { get; set; }

		#endregion

		/// <summary>
		/// Gets the localized value of the string or return the specified text if no matching resource string was found
		/// </summary>
		/// <param name="text">The text. If it is a localized string, it may be replaced by its localized value</param>
		/// <returns>The localized text or the specified text if no resource string was found</returns>
		public static string GetOrReturnString(string text)
		{
			// Null or whitespace text is returned unchanged, without a lookup.
			if (!String.IsNullOrWhiteSpace(text))
			{
				CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
				string str = ResourceManager.GetString(text, ci);

				// On a miss the input itself is returned, so a plain text and a resource key can
				// be passed the same way.
				if (!String.IsNullOrEmpty(str))
				{
					text = str;
				}
			}

			return text;
		}
	}

	#region localized attributes

	/// <summary>
	/// A <see cref="CategoryAttribute"/> that gets the category string from a resource
	/// <para>The default resource must be defined inside <see cref="SR"/>. For localization purposes (please see "Globalization" in MSDN),
	/// another resource could be defined in a satellite assembly
	/// </para>
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	internal class SRCategoryAttribute : CategoryAttribute
	{
		/// <summary>
		/// Initializes a new SRCategoryAttribute
		/// </summary>
		/// <param name="stringID">String ID, firstly used as the attribute's category</param>
		public SRCategoryAttribute(string stringID)
			: base(stringID)
		{
		}

		/// <summary>
		/// Returns the localized category
		/// </summary>
		/// <param name="stringID">The string ID</param>
		/// <returns>localized category</returns>
		protected override string GetLocalizedString(string stringID)
		{
			// If this returns null, CategoryAttribute keeps the raw string ID as the category.
			return SR.GetString(stringID);
		}
	}

	/// <summary>
	/// A <see cref="DefaultValueAttribute"/> that gets the value from a resource
	/// <para>The default resource must be defined inside <see cref="SR"/>. For localization purposes (please see "Globalization" in MSDN),
	/// another resource could be defined in a satellite assembly
	/// </para>
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	internal class SRDefaultValueAttribute : DefaultValueAttribute
	{
		/// <summary>
		/// Initializes a new SRDefaultValueAttribute
		/// </summary>
		/// <param name="stringID">String ID of the localized default value.</param>
		public SRDefaultValueAttribute(string stringID)
			: base(SR.GetString(stringID))
		{
		}
	}

	/// <summary>
	/// <seealso cref="DescriptionAttribute"/> that gets strings from a resource
	/// <para>The default resource must be defined inside <see cref="SR"/>. For localization purposes (please see "Globalization" in MSDN),
	/// another resource could be defined in a satellite assembly
	/// </para>
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	internal class SRDescriptionAttribute : DescriptionAttribute
	{
		private bool Localized;

		/// <summary>
		/// Initializes a new SRDescriptionAttribute
		/// </summary>
		/// <param name="stringID">String ID of the localized description</param>
		public SRDescriptionAttribute(string stringID) :
			base(stringID)
		{
			Localized = false;
		}

		/// <summary>
		/// Description of the class.
		/// </summary>
		public override string Description
		{
			get
			{
				if (!Localized)
				{
					// The flag is set before the lookup, so it runs only once. A missing resource
					// leaves the description null from then on, and later culture changes are not
					// picked up.
					Localized = true;
					base.DescriptionValue = SR.GetString(base.DescriptionValue);
				}
				return base.Description;
			}
		}
	}

	/// <summary>
	/// <seealso cref="DisplayNameAttribute"/> that gets strings from a resource
	/// <para>The default resource must be defined inside <see cref="SR"/>. For localization purposes (please see "Globalization" in MSDN),
	/// another resource could be defined in a satellite assembly
	/// </para>
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	internal class SRDisplayNameAttribute : DisplayNameAttribute
	{
		private bool Localized;

		/// <summary>
		/// Initializes a new SRDisplayNameAttribute
		/// </summary>
		/// <param name="stringID">Localized string ID of the attribute.</param>
		public SRDisplayNameAttribute(string stringID)
			: base(stringID)
		{
			Localized = false;
		}

		/// <summary>
		/// Display name of the attribute.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				if (!Localized)
				{
					// As with the description, the name is resolved once, on first read.
					Localized = true;
					base.DisplayNameValue = SR.GetString(base.DisplayNameValue);
				}
				return base.DisplayName;
			}
		}
	}
	/// <summary>
	///  <seealso cref="DescriptionAttribute"/> that gets strings from a resource
	///  <para>The default resource must be defined inside <see cref="SR"/>. For localization purposes (please see "Globalization" in MSDN),
	/// another resource could be defined in a satellite assembly
	/// </para>
	///  <para>Displaying fully qualified properties, supply name of the property in constructor</para>
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	internal class SRPropertyDescriptionAttribute : DescriptionAttribute
	{
		private bool Localized;
		private string PropertyName;

		/// <summary>
		/// Initializes a new SRPropertyDescriptionAttribute
		/// </summary>
		/// <param name="stringID">Localized string ID of the attribute.</param>
		/// <param name="propertyName">fully qualified property name ex "string Host.HostName"</param>
		public SRPropertyDescriptionAttribute(string stringID, string propertyName) :
			base(stringID)
		{
			Localized = false;
			PropertyName = propertyName;
		}

		/// <summary>
		/// Property name property.
		/// </summary>
		public override string Description
		{
			get
			{
				if (!Localized)
				{
					Localized = true;
					// The suffix is appended even when the lookup finds nothing, leaving only "
					// (Property: string Host.HostName)" for that example name.
					base.DescriptionValue = SR.GetString(base.DescriptionValue) + " (Property: " + PropertyName + ")";
				}
				return base.Description;
			}
		}
	}

	#endregion
}
