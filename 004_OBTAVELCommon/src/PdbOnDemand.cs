namespace OBTAVEL.Common
{
	using System; 

	/// <summary>
	/// This class helps to clean up the PSVDB object on Dispose of this instance
	/// </summary>
	public class PdbOnDemand : IDisposable
	{
		/// <summary>
		/// The instance is created lazily on first get; an instance assigned through the setter
		/// belongs to the caller and is not disposed here.
		/// </summary>
		private PSVCore.ObtavelDatabase _pdb;
		public PSVCore.ObtavelDatabase pdb 
		{ 
			get
			{
				if (_pdb == null) 
				{
					_pdb = PSVCore.EditionOption.NewPsvDatabase();
				}
				return _pdb; 
			} 
			set
			{
				// do not set null value to this
				if(value == null)
				{
					return;
				}
				_pdb = value; 
				local = false;  
			} 
		
		}
		private bool local = true;
		/// <summary>
		/// Only a lazily created instance is disposed, and the field is cleared so a later get
		/// creates a fresh one.
		/// </summary>
		public void Dispose()
		{
			// make sure we use the same instance of pdb
			if(!local || _pdb == null) 
				return;
			_pdb.Dispose();
			_pdb = null;
		}
	}
}
