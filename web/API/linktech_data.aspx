<%@ Page Language="C#" AutoEventWireup="true" Inherits="API_linktech_data" %>
