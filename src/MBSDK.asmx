<%@ WebService Language="C#" Class="CyviVia.ManagementSuite.MBSDK.MBSDK" %>
