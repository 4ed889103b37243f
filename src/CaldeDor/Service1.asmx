<%@ WebService Language="C#" CodeBehind="Service1.asmx.cs" Class="CaldeDor.Service1" %>
