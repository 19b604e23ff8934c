<%@ WebService Language="C#" CodeBehind="WS_Feel.asmx.cs" Class="WS_Feel.WS_Feel" %>
