<%@ WebService Language="C#" Class="WSBroker54.ConnectionService, WSBroker54" %>
