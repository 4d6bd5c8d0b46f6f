/*
 * Holds one catalog entry's descriptive fields and gives it value semantics, so two instances with
 * the same field values compare equal and hash alike. Most fields can be changed through Get/Set
 * method pairs. Checksum, Edition, LocalLabel, Detail and DefaultAction can only be set in the
 * constructor or an object initializer. ToString, Equals, GetHashCode, the copy constructor and
 * Deconstruct each cover all seventeen fields in the same order as the public constructor's
 * parameters. Any new field must be added to every one of them to keep equality, hashing, cloning
 * and text output in step.
 */
using System;
using System.Collections.Generic;

using System.Net.Http;
using System.Net.Http.Json;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace App.Windowing
{
	/// <summary>
	/// Sealed, so no derived type can change the equality rules. Equals can rely on
	/// EqualityContract always being typeof(CatalogItem).
	/// </summary>
	public sealed class CatalogItem : System.IEquatable<CatalogItem>
    {
		/// <summary>
		/// Fields from here to timestamp, plus isReadOnly, isArchived and owner, stay mutable after
		/// construction through their Set methods.
		/// </summary>
		private string name;
		private string path;
		private string folder;
		private string extension;
		private string category;
		private string summary;
		private bool isHidden;
		private long size;
		private long timestamp;

		/// <summary>
		/// Readonly fields are assigned only by the constructors or by the init accessors below.
		/// Once the object initializer finishes, they cannot change.
		/// </summary>
		private readonly string checksum;
		private readonly string edition;
		private readonly string localLabel;

		private bool isReadOnly;
		private bool isArchived;
		private string owner;

		private readonly string detail;
		private readonly string defaultAction;
		/// <summary>
		/// Copies each argument into its field with no validation, so nulls are stored as given.
		/// Sha1 goes to checksum and ForeignLabel goes to localLabel. Detail and DefaultAction stay
		/// null when omitted.
		/// </summary>
		public CatalogItem( string name, string path, string folder, string extension, string category, string summary, bool isHidden, long size, long timestamp, string Sha1, string Edition, string ForeignLabel, bool isReadOnly, bool isArchived, string owner, string Detail = null, string DefaultAction = null )
		{
			this.name = name;
			this.path = path;
			this.folder = folder;
			this.extension = extension;
			this.category = category;
			this.summary = summary;
			this.isHidden = isHidden;
			this.size = size;
			this.timestamp = timestamp;
			checksum = Sha1;
			edition = Edition;
			localLabel = ForeignLabel;
			this.isReadOnly = isReadOnly;
			this.isArchived = isArchived;
			this.owner = owner;
			detail = Detail;
			defaultAction = DefaultAction;
		}

		/// <summary>
		/// Included first in both Equals and GetHashCode. Because the class is sealed, it is the
		/// same for every instance and never makes two items unequal.
		/// </summary>
		private System.Type EqualityContract => typeof( CatalogItem );
		 
		/// <summary>
		/// Each Get/Set pair reads or replaces one field directly. A Set call changes the result of
		/// Equals and GetHashCode for this instance.
		/// </summary>
		[System.Runtime.CompilerServices.SpecialName]
		public string GetName() => name;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetName( string value ) => name = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public string GetPath() => path;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetPath( string value ) => path = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public string GetFolder() => folder;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetFolder( string value ) => folder = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public string GetExtension() => extension;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetExtension( string value ) => extension = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public string GetCategory() => category;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetCategory( string value ) => category = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public string GetSummary() => summary;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetSummary( string value ) => summary = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public bool IsHidden() => isHidden;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetIsHidden( bool value ) => isHidden = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public long GetSize() => size;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetSize( long value ) => size = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public long GetTimestamp() => timestamp;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetTimestamp( long value ) => timestamp = value;		 

		/// <summary>
		/// Init-only: a caller can write new CatalogItem(...) { Checksum = x }. This overrides the
		/// value passed as Sha1 because the initializer runs after the constructor body.
		/// </summary>
		public string Checksum
		{ get
            {
				return checksum;
            }
			init 
			{
				checksum = value;
			}
		}
		public string Edition
		{ get
			{
				return edition;
			}
			init
			{
				edition = value;
			}
		}
		public string LocalLabel
		{ get
			{
				return localLabel;
			}
			init
			{
				localLabel = value;
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool IsReadOnly() => isReadOnly;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetIsReadOnly( bool value ) => isReadOnly = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public bool IsArchived() => isArchived;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetIsArchived( bool value ) => isArchived = value;		 
		[System.Runtime.CompilerServices.SpecialName]
		public string GetOwner() => owner;		 
		[System.Runtime.CompilerServices.SpecialName]
		public void SetOwner( string value ) => owner = value;		 


		public string Detail
		{ get
			{
				return detail;
			}
			init
			{
				detail = value;
			}
		}
		
		public string DefaultAction
		{ get
			{
				return defaultAction;
			}
			init
			{
				defaultAction = value;
			}
		}

		/// <summary>
		/// Builds the text as two localized prefix strings, then the member list, a space and a
		/// closing brace.
		/// </summary>
		public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(Localization.Messages.lz());
            builder.Append(Localization.Messages.L());

            // PrintMembers always returns true, so the space before '}' is always appended.
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }


		/// <summary>
		/// Appends a localized label followed by the field value for every field, in constructor
		/// parameter order. It returns true to tell ToString that members were written.
		/// </summary>
		private bool PrintMembers( System.Text.StringBuilder builder )
		{
			// Throws InsufficientExecutionStackException instead of overflowing the stack if
			// formatting is entered with too little stack left.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append( Localization.Messages.GJ() );
			// Appending a null object adds nothing, so a null field shows as an empty value after
			// its label.
			builder.Append( ( object )( name ) );

			builder.Append( Localization.Messages.kZ() );
			builder.Append( ( object )( path ) );

			builder.Append( Localization.Messages.kY() );
			builder.Append( ( object )( folder ) );

			builder.Append( Localization.Messages.MA() );
			builder.Append( ( object )( extension ) );

			builder.Append( Localization.Messages.Ma() );
			builder.Append( ( object )( category ) );

			builder.Append( Localization.Messages.MB() );
			builder.Append( ( object )( summary ) );

			builder.Append( Localization.Messages.Mb() );
			// Boolean fields print as "True" or "False".
			builder.Append( isHidden.ToString() );

			builder.Append( Localization.Messages.aL() );
			// Numeric fields are formatted with long.ToString(), which uses the current culture.
			builder.Append(size.ToString()) ;
			

			builder.Append( Localization.Messages.ak() );
			builder.Append(timestamp.ToString());
			

			builder.Append( Localization.Messages.Dc() );
			builder.Append( ( object )( checksum ) );

			builder.Append( Localization.Messages.lK() );
			builder.Append( ( object )( edition ) );

			builder.Append( Localization.Messages.MC() );
			builder.Append( ( object )( localLabel ) );

			builder.Append( Localization.Messages.Mc() );
			builder.Append( isReadOnly.ToString() );
			

			builder.Append( Localization.Messages.kz() );
			builder.Append( isArchived.ToString() );
			

			builder.Append( Localization.Messages.kx() );
			builder.Append( ( object )( owner ) );

			builder.Append( Localization.Messages.al() );
			builder.Append( ( object )( detail ) );

			builder.Append( Localization.Messages.MD() );
			builder.Append( ( object )( defaultAction ) );

			return true;
		}

		/// <summary>
		/// Defined through ==, so the two operators can never disagree.
		/// </summary>
		public static bool operator !=( CatalogItem left, CatalogItem right ) => !( left == right );
		/// <summary>
		/// The reference check comes first, so null == null is true. The left null check keeps a
		/// null left operand from calling Equals. Example: item == null fails the reference test,
		/// left is non-null, and Equals(null) returns false.
		/// </summary>
		public static bool operator ==( CatalogItem left, CatalogItem right ) => ( object )left == ( object )right || ( object )left != null && left.Equals( right );
		/// <summary>
		/// Starts from the type's hash, then for each field multiplies the running value by
		/// -1521134295 and adds that field's hash. Overflow wraps in the default unchecked context.
		/// A null string contributes 0. It hashes exactly the fields Equals compares, so equal
		/// items hash alike. Changing a mutable field after the item is stored as a dictionary key
		/// or in a HashSet changes its hash.
		/// </summary>
		public override int GetHashCode() => ( ( ( ( ( ( ( ( ( ( ( ( ( ( ( ( System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode( EqualityContract ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( name ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( path ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( folder ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( extension ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( category ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( summary ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode( isHidden ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode( size ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode( timestamp ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( checksum ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( edition ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( localLabel ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode( isReadOnly ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode( isArchived ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( owner ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( detail ) ) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode( defaultAction );


        /// <summary>
        /// Any object that is not a CatalogItem becomes null through the as cast, so the result is
        /// false.
        /// </summary>
        public override bool Equals( object obj ) => Equals(obj as CatalogItem);
		/// <summary>
		/// True for the same reference. Otherwise every field must match under the default
		/// comparers, with strings compared ordinally and case-sensitively and two nulls counting
		/// as equal. The &amp;&amp; chain stops at the first field that differs.
		/// </summary>
		public bool Equals( CatalogItem other ) => ( object )this == other || ( object )other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals( name, other.name ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( path, other.path ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( folder, other.folder ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( extension, other.extension ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( category, other.category ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( summary, other.summary ) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals( isHidden, other.isHidden ) && System.Collections.Generic.EqualityComparer<long>.Default.Equals( size, other.size ) && System.Collections.Generic.EqualityComparer<long>.Default.Equals( timestamp, other.timestamp ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( checksum, other.checksum ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( edition, other.edition ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( localLabel, other.localLabel ) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals( isReadOnly, other.isReadOnly ) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals( isArchived, other.isArchived ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( owner, other.owner ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( detail, other.detail ) && System.Collections.Generic.EqualityComparer<string>.Default.Equals( defaultAction, other.defaultAction );
		/// <summary>
		/// Goes through the private copy constructor, so the copy also keeps the readonly fields
		/// that have no public setter.
		/// </summary>
		public CatalogItem Clone() => new CatalogItem( this );

		/// <summary>
		/// Copies every field value one by one. All fields are strings, bools or longs, so later
		/// Set calls on the clone leave the original unchanged. The clone compares equal to the
		/// original until one of them is modified.
		/// </summary>
		private CatalogItem( CatalogItem original )
		{
			name = original.name;
			path = original.path;
			folder = original.folder;
			extension = original.extension;
			category = original.category;
			summary = original.summary;
			isHidden = original.isHidden;
			size = original.size;
			timestamp = original.timestamp;
			checksum = original.checksum;
			edition = original.edition;
			localLabel = original.localLabel;
			isReadOnly = original.isReadOnly;
			isArchived = original.isArchived;
			owner = original.owner;
			detail = original.detail;
			defaultAction = original.defaultAction;
		}

		/// <summary>
		/// Outputs follow the public constructor's parameter order. Passing a deconstructed tuple
		/// back to the constructor therefore rebuilds an equal item.
		/// </summary>
		public void Deconstruct( out string name , out string path , out string folder , out string extension , out string category , out string summary , out bool isHidden , out long size , out long timestamp , out string Sha1 , out string Edition , out string ForeignLabel , out bool isReadOnly , out bool isArchived, out string owner , out string Detail , out string DefaultAction )
		{
			name = this.GetName();
			path = this.GetPath();
			folder = this.GetFolder();
			extension = this.GetExtension();
			category = this.GetCategory();
			summary = this.GetSummary();
			isHidden = this.IsHidden();
			size = this.GetSize();
			timestamp = this.GetTimestamp();
			// The outputs keep the constructor's parameter names: Sha1 receives Checksum and
			// ForeignLabel receives LocalLabel.
			Sha1 = Checksum;
			Edition = this.Edition;
			ForeignLabel = LocalLabel;
			isReadOnly = this.IsReadOnly();
            isArchived = this.IsArchived();
			owner = this.GetOwner();
			Detail = this.Detail;
			DefaultAction = this.DefaultAction;
		}
	}
}
