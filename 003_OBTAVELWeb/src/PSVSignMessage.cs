using System;
using System.IO;
using System.Xml.Serialization;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace OBTAVEL.Web
{
	public class PSVSignMessage : SoapExtension
	{
		Stream oldStream;
		Stream newStream;
		string filename;
		
		// Save the Stream representing the SOAP request or SOAP response into
		// a local memory buffer.
		public override Stream ChainStream(Stream stream)
		{
			oldStream = stream;
			newStream = new MemoryStream();
			return newStream;
		}
		
		// This method will be called if the extension is applied with the PSVExtension
		// attribute.
		public override object GetInitializer(
			LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			return ((PSVExtensionAttribute) attribute).Filename;
		}

		// This method will be called if the extension is applied through the
		// configuration file.
		public override object GetInitializer(Type WebServiceType)
		{
			return WebServiceType.GetType().ToString() + ".log";
		}

		public override void Initialize(Object initializer)
		{
			filename = Convert.ToString(initializer);
		}

		// After serialization the buffered message is copied to the underlying
		// stream; before deserialization the incoming message is copied into
		// the local memory buffer.
		public override void ProcessMessage(SoapMessage message)
		{
			switch (message.Stage)
			{
				case SoapMessageStage.AfterSerialize:
					InsertSignature(); //write to oldstream
					break;
				case SoapMessageStage.BeforeDeserialize:
					VerifySignature(); //read from oldstream
					break;
				case SoapMessageStage.AfterDeserialize:
					break;
				case SoapMessageStage.BeforeSerialize:
					break;
				default:
					throw new Exception("invalid stage");
			}
		}

		public void InsertSignature()
		{
			newStream.Position = 0;
			Copy(newStream, oldStream);
		}

		public void VerifySignature()
		{
			Copy(oldStream, newStream);
			newStream.Position = 0;
		}

		public void Copy(Stream from, Stream tos)
		{
			StreamReader sr =new StreamReader(from);
			StreamWriter sw =new StreamWriter(tos);
			sw.WriteLine(sr.ReadToEnd());
			sw.Flush();
		}

	}

	[AttributeUsage(AttributeTargets.Method)]
	public class PSVExtensionAttribute : SoapExtensionAttribute
	{

		private string m_filename = @"D:\PSV 2.1.0\www\upload\mylog";
		private int m_priority;

		public override Type ExtensionType
		{
			get { return typeof(PSVSignMessage); }
		}

		public override int Priority
		{
			get { return m_priority; }
			set{ m_priority = value; }
		}

		public string Filename
		{
			get { return m_filename; }
			set { m_filename = value; }
		}
	}
}
