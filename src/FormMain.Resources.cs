namespace CertificateUpdater
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	partial class FormMain
	{
		/// <summary>
		/// Created lazily without locking. Concurrent first access may build more than one
		/// instance, and the last write wins.
		/// </summary>
		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		/// <summary>
		///   Returns the cached ResourceManager instance used by this class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					// The base name must match the embedded resources name, or every lookup
					// returns null.
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CertificateUpdater.FormMain", typeof(FormMain).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		/// <summary>
		///   Overrides the current thread's CurrentUICulture property for all
		///   resource lookups using this strongly typed resource class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				// Null means lookups use the current thread's CurrentUICulture.
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		/// <summary>
		///   Looks up the localized error message shown when the update fails.
		/// </summary>
		public static string FormMain_ShowErrorDialog_ErrorMessage
		{
			get
			{
				// ShowErrorDialog fills {0} with the log file path. A missing key returns null,
				// and string.Format then throws.
				return ResourceManager.GetString("FormMain_ShowErrorDialog_ErrorMessage", resourceCulture);
			}
		}

		/// <summary>
		///   Looks up the localized message shown when the update succeeds.
		/// </summary>
		public static string FormMain_ShowFinishDialog_SuccessMessage
		{
			get
			{
				return ResourceManager.GetString("FormMain_ShowFinishDialog_SuccessMessage", resourceCulture);
			}
		}
	}
}
