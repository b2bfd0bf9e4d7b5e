<%@ WebService Class="WINetwork.Service" %>
