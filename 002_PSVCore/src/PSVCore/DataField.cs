namespace PSVCore
{
	public class DataField
	{
		//the name of the field as requested by the user.
		public string sReqName;
		//datatype
		public DType dType;
		//the name of the column/field in the databse corresponding to this field.
		public string sDbName;
		public int iSize;
		//should the db allow this to be null?
		public bool bNullable;



		public DataField(string sReqName, string sDbName, DType dType, int iSize, bool bNullable)
		{
			this.sReqName=sReqName;
			this.sDbName=sDbName;
			this.dType=dType;
			this.iSize=iSize;	
			this.bNullable=bNullable;
		}
	


		public DataField(string sDbName, DType dType, int iSize, bool bNullable)
		{
			this.sReqName=sDbName;
			this.sDbName=sDbName;
			this.dType=dType;
			this.iSize=iSize;	
			this.bNullable=bNullable;
		}

		public override string ToString()
		{
			return sDbName;
		}

	}
}
