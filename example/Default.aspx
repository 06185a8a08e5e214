<%@ Page Language="C#" Inherits="Example.CustomersPage" %>
