/*
 * Holds one stone's inventory values for display. The constructor fills every field except the
 * five grading strings, and only those five can be changed later, through their Set methods. All
 * other values stay fixed once the object is built and are only read through getter properties.
 */
using System;


namespace ALRELIA.GP.Logic.Managers
{
    /// <summary>
    /// Each field is assigned only here or in the grading Set methods, so an instance changes only
    /// through those setters.
    /// </summary>
    public class InventoryDisplayItem
    {
        private int _index;
        private string _stoneNumber;
        /// <summary>
        /// Copied straight from the constructor argument, and no method in this class changes it
        /// afterwards.
        /// </summary>
        private bool _LostOrStolen;
        //Stolen item flag in case any lost or stolen colored stone come to Enter stone screen.
        private DateTime _dateCreated;
        private string _locationCode;
        private string _shapeName;
        private string _shapeCat;
        private decimal _weight;
        private string _diamondCode;
        private string _verified;
        private decimal _dimension1;
        private decimal _dimension2;
        private decimal _depth;
        private string _registered;
        private string _secPhoto; //secondary photo is the secondary diamond description
        private string _firstName; //First Name = OwnerFirstName
        private string _lastName; //Last Name = OwnerLastName
        //following are the diamond gradings
        private string _color;
        private string _clarity;
        private string _LightReturn;
        private string _OpticalSymmetry;
        private string _Scintillation;

        /// <summary>
        /// The getters only return their fields, with no fallback or formatting, so a null string
        /// passed in comes back out as null.
        /// </summary>
        public int Index { get { return _index; } }
        public string StoneNumber { get { return _stoneNumber; } }
        public bool LostOrStolen { get { return _LostOrStolen; } }
        public DateTime DateCreated { get { return _dateCreated; } }
        public string LocationCode { get { return _locationCode; } }
        public string ShapeName { get { return _shapeName; } }
        public string ShapeCat { get { return _shapeCat; } }
        public decimal Weight { get { return _weight; } }
        public string DiamondCode { get { return _diamondCode; } }
        /// <summary>
        /// Returns the verified value as the same text it was given; it is never converted to a
        /// bool.
        /// </summary>
        public string StrVerified { get { return _verified; } }
        public decimal Dimension1 { get { return _dimension1; } }
        public decimal Dimension2 { get { return _dimension2; } }
        public decimal Depth { get { return _depth; } }
        public string Registered { get { return _registered; } }
        /// <summary>
        /// Photo exposes _secPhoto, so the property name and the field name differ.
        /// </summary>
        public string Photo { get { return _secPhoto; } }
        public string FirstName { get { return _firstName; } }
        public string LastName { get { return _lastName; } }
        public string Color { get { return _color; } }
        /// <summary>
        /// Each Set method overwrites the stored value with no check, so null or empty text is
        /// accepted and the last call wins.
        /// </summary>
        public void SetColor(string data) { _color = data; }
        public string Clarity { get { return _clarity; } }
        public void SetClarity(string data) { _clarity = data; }
        public string LightReturn { get { return _LightReturn; } }
        /// <summary>
        /// The method name spells it Lightreturn, with a lowercase r, while the property and field
        /// use LightReturn.
        /// </summary>
        public void SetLightreturn(string data) { _LightReturn = data; }
        public string OpticalSymmetry { get { return _OpticalSymmetry; } }
        public void SetOpticalSymmetry(string data) { _OpticalSymmetry = data; }
        public string Scintillation { get { return _Scintillation; } }
        public void SetScintillation(string data) { _Scintillation = data; }

        /// <summary>
        /// The parameter order differs from the field order (diamondCode comes third, and verified
        /// comes before LostOrStolen), so positional callers must follow this signature.
        /// </summary>
        public InventoryDisplayItem(int index, 
                                    string stoneNumber,
                                    string diamondCode,
                                    DateTime dateCreated,
                                    string shapeName,
                                    string shapeCat,
                                    string locationCode,
                                    decimal weight,
                                    decimal dimension1,
                                    decimal dimension2,
                                    decimal depth,
                                    string verified,
                                    bool LostOrStolen,
                                    string registered,
                                    string firstName,
                                    string lastName,
                                    string secPhoto )
        {
            // No validation happens here: null strings and zero or negative decimals are stored
            // exactly as passed.
            _index = index;
            _stoneNumber = stoneNumber;
            _diamondCode = diamondCode;
            _dateCreated = dateCreated;
            _shapeName = shapeName;
            _shapeCat = shapeCat;
            _locationCode = locationCode;
            _weight = weight;
            _dimension1 = dimension1;
            _dimension2 = dimension2;
            _depth = depth;
            _verified = verified;
            _LostOrStolen = LostOrStolen;
            _registered = registered;
            _firstName = firstName;
            _lastName = lastName;
            _secPhoto = secPhoto;
        }
    }
}
